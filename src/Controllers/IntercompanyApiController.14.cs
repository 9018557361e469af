using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Polly;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Util;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        private static string FormatApiValidDate(object raw)
        {
            if (raw == null || raw is DBNull) return null;
            try
            {
                var dt = Convert.ToDateTime(raw);
                if (dt.Year >= 2000 && dt.Year < 9000) return dt.ToString("yyyy-MM-dd");
            }
            catch { /* ignore */ }
            return null;
        }

        private static string FormatApiValidDateTime(object raw)
        {
            if (raw == null || raw is DBNull) return null;
            try
            {
                var dt = Convert.ToDateTime(raw);
                if (dt.Year >= 2000 && dt.Year < 9000) return dt.ToString("yyyy-MM-ddTHH:mm:ss");
            }
            catch { /* ignore */ }
            return null;
        }

        private static string FormatApiSafeTime(object raw, string fallback = "00:00:00")
        {
            if (raw == null || raw is DBNull) return fallback;
            if (raw is TimeSpan ts) return $"{(int)ts.TotalHours:D2}:{Math.Abs(ts.Minutes):D2}:{Math.Abs(ts.Seconds):D2}";
            if (raw is DateTime dt) return dt.ToString("HH:mm:ss");
            var s = Convert.ToString(raw)?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(s)) return s.Length > 10 ? s.Substring(0, 10) : s;
            return fallback;
        }

        private static decimal ParseApiSafeDecimal(object raw, decimal fallback = 0m)
        {
            if (raw == null || raw is DBNull) return fallback;
            try { return Convert.ToDecimal(raw); }
            catch { return fallback; }
        }

        private static int ParseApiSafeInt(object raw, int fallback = 0)
        {
            if (raw == null || raw is DBNull) return fallback;
            try { return Convert.ToInt32(Math.Round(Convert.ToDecimal(raw))); }
            catch { return fallback; }
        }

        [HttpGet("loads/orders")]
        public async Task<IActionResult> GetSubcontractorLoadOrders([FromQuery] DateTime? fromDate = null, [FromQuery] DateTime? toDate = null)
        {
            var (authenticated, authMessage, _) = await AuthenticateTokenAsync("loads");
            if (!authenticated) return Unauthorized(new { Success = false, Message = authMessage });
            try
            {
                var sql = @"
SELECT o.order_no AS orderNo, s.supplier_name AS supplierName, p.product_name AS productName, v.customer_name AS customerName, v.remote_customer_vat_no AS customerVatNo, o.amount, IFNULL(o.discount,0) AS discount, o.status, o.create_by AS createBy, o.created_on AS createdOn, o.remote_order_no AS remoteOrderNo, o.loading_date AS loadingDate, o.loading_time AS loadingTime, o.external_dispatch_location_code AS supplierSiteCode, o.external_dispatch_location_code AS loadingSiteCode, o.delivery_site_location_code AS deliverySiteCode, o.course_reference AS courseReferenceNo, o.vat_rate AS vatRate, s.currency AS currency,
CONCAT_WS(' ', s.supplier_street, s.supplier_street2, s.supplier_street3, s.supplier_street4, CASE WHEN s.supplier_street5 IN ('L','LEG','LEGACY') THEN '' ELSE s.supplier_street5 END) AS supplierAddress, s.supplier_postalcode AS supplierAreaCode,
CONCAT_WS(' ', NULLIF(o.customer_street,''), NULLIF(o.customer_street2,''), NULLIF(o.customer_street3,''), NULLIF(o.customer_street4,''), NULLIF(o.customer_street5,'')) AS customerAddress,
col.recordAddress AS loadingAddress, col.recordPostalCode AS loadingAreaCode, col.recordCountry AS loadingCountry,
cod.deliverySiteName, cod.recordAddress AS deliveryAddress, cod.recordPostalCode AS deliveryAreaCode, cod.recordCountry AS deliveryCountry
FROM portalintercompany.remote_order o
INNER JOIN roadrunnerbv_sourcedata.foadmin_supplier s ON s.id = o.supplier_id
INNER JOIN roadrunnerbv_sourcedata.foadmin_product p ON p.id = o.product_id
LEFT JOIN portalintercompany.remote_customer v ON v.customer_id = o.customer_id
LEFT JOIN (
	SELECT fl.recordCode, fl.recordAddress, fl.recordPostalCode, fl.recordCountry 
	FROM roadrunnerbv_sourcedata.foadmin_logisticsite_fo fl
	INNER JOIN (
		SELECT recordCode, MAX(changeDateTime) AS changeDateTime
		FROM roadrunnerbv_sourcedata.foadmin_logisticsite_fo
		GROUP BY recordCode
	) x ON x.recordCode = fl.recordCode AND x.changeDateTime = fl.changeDateTime
) col ON col.recordCode = o.external_dispatch_location_code
LEFT JOIN (
	SELECT fl.recordCode, 
	CASE WHEN LOWER(fl.recordCode) LIKE 'nt-%' OR LOWER(fl.recordCode) LIKE 'poc-%' AND fl.recordName IS NOT NULL AND fl.recordName <> '' THEN fl.recordName ELSE c.customer_name END AS deliverySiteName,
	fl.recordAddress, fl.recordPostalCode, fl.recordCountry, fl.recordVatNo
	FROM roadrunnerfolders.foadmin_logisticsite_fo fl
	INNER JOIN (
		SELECT recordCode, MAX(changeDateTime) AS changeDateTime
		FROM roadrunnerfolders.foadmin_logisticsite_fo
		GROUP BY recordCode
	) x ON x.recordCode = fl.recordCode AND x.changeDateTime = fl.changeDateTime
	LEFT JOIN portalintercompany.remote_customer c ON fl.recordVatNo = c.remote_customer_vat_no
) cod ON cod.recordCode = o.delivery_site_location_code";
                var fromDateParam = fromDate.HasValue ? fromDate.Value.ToString("yyyy-MM-dd") : "";
                DateTime effectiveToDate = toDate.HasValue ? toDate.Value : DateTime.Now;
                if (string.IsNullOrWhiteSpace(fromDateParam) && effectiveToDate < new DateTime(2000, 01, 01)) { fromDateParam = DateTime.Now.AddDays(-14).ToString("yyyy-MM-dd"); effectiveToDate = DateTime.Now; }
                if (effectiveToDate < new DateTime(2000, 01, 01)) effectiveToDate = DateTime.Now;
                sql += @" WHERE (@fromDate = '' OR o.loading_date >= @fromDate)
  AND (@toDate = '' OR o.loading_date < DATE_ADD(@toDate, INTERVAL 1 DAY))
ORDER BY o.loading_date DESC, s.supplier_name ASC, o.order_no DESC;";

                using var conn = DatabaseHelper.CreateConnection();
                var rawRows = await conn.QueryAsync(sql, new { fromDate = fromDateParam, toDate = effectiveToDate == DateTime.MinValue ? "" : effectiveToDate.ToString("yyyy-MM-dd") });
                var data = rawRows.Select(raw => new
                {
                    orderNo = raw.orderNo?.ToString(),
                    supplierName = raw.supplierName?.ToString(),
                    productName = raw.productName?.ToString(),
                    customerName = raw.customerName?.ToString(),
                    customerVatNo = raw.customerVatNo?.ToString(),
                    amount = ParseApiSafeDecimal(raw.amount),
                    discount = ParseApiSafeDecimal(raw.discount),
                    status = raw.status?.ToString(),
                    createBy = raw.createBy?.ToString(),
                    createdOn = FormatApiValidDateTime(raw.createdOn),
                    remoteOrderNo = raw.remoteOrderNo?.ToString(),
                    loadingDate = FormatApiValidDate(raw.loadingDate),
                    loadingTime = FormatApiSafeTime(raw.loadingTime),
                    supplierSiteCode = raw.supplierSiteCode?.ToString(),
                    loadingSiteCode = raw.loadingSiteCode?.ToString(),
                    deliverySiteCode = raw.deliverySiteCode?.ToString(),
                    deliverySiteName = raw.deliverySiteName?.ToString(),
                    courseReferenceNo = raw.courseReferenceNo?.ToString(),
                    vatRate = ParseApiSafeDecimal(raw.vatRate),
                    currency = raw.currency?.ToString(),
                    supplierAddress = StripLeadingPrefixRun((raw.supplierAddress ?? "").ToString().Trim()),
                    supplierAreaCode = raw.supplierAreaCode?.ToString(),
                    customerAddress = raw.customerAddress?.ToString(),
                    loadingAddress = StripLeadingPrefixRun((raw.loadingAddress ?? "").ToString().Trim()),
                    loadingAreaCode = raw.loadingAreaCode?.ToString(),
                    loadingCountry = raw.loadingCountry?.ToString(),
                    deliveryAddress = StripLeadingPrefixRun((raw.deliveryAddress ?? "").ToString().Trim()),
                    deliveryAreaCode = raw.deliveryAreaCode?.ToString(),
                    deliveryCountry = raw.deliveryCountry?.ToString()
                });
                return Ok(new { Success = true, Data = data });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching subcontractor load orders");
                return StatusCode(500, new { Success = false, Message = "Error fetching subcontractor load orders." });
            }
        }

        [HttpGet("diesel/orders")]
        public async Task<IActionResult> GetSubcontractorDieselOrders([FromQuery] DateTime? fromDate = null, [FromQuery] DateTime? toDate = null)
        {
            var (authenticated, authMessage, _) = await AuthenticateTokenAsync("diesel");
            if (!authenticated) return Unauthorized(new { Success = false, Message = authMessage });
            try
            {
                var sql = @"
SELECT 
d.order_no AS orderNo, IFNULL(d.remote_order_no,'') AS remoteOrderNo, s.supplier_name AS supplierName, p.product_name AS productName, v.customer_name AS customerName, v.remote_customer_vat_no AS customerVatNo, d.original_amount_litres AS amountLitres, d.original_amount_net AS amountNet, d.original_amount_gross AS amountGross, IFNULL(d.discount,0) AS discount, d.status, d.create_by AS createBy, d.created_on AS createdOn, d.delivery_date AS deliveryDate, d.delivery_time AS deliveryTime, d.remote_order_no AS remoteOrderNo, d.supplier_site_code AS supplierSiteCode, st.remote_site_code AS stationSiteCode, d.vat_rate AS vatRate, s.currency AS currency,
CONCAT_WS(' ', s.supplier_street, s.supplier_street2, s.supplier_street3, s.supplier_street4, CASE WHEN s.supplier_street5 IN ('L','LEG','LEGACY') THEN '' ELSE s.supplier_street5 END) AS supplierAddress, s.supplier_postalcode AS supplierAreaCode,
CONCAT_WS(' ', NULLIF(d.customer_address,''), NULLIF(d.customer_address2,''), NULLIF(d.customer_address3,''), NULLIF(d.customer_address4,''), NULLIF(d.customer_address5,'')) AS customerAddress,
TRIM(CONCAT_WS(' ', st.station_address, st.street2, st.street3, st.street4, CASE WHEN st.street5 IN ('L','LEG','LEGACY') THEN '' ELSE st.street5 END)) AS stationAddress, NULLIF(COALESCE(NULLIF(st.station_zip,''), NULLIF(st.postal_code,'')),'0') AS stationAreaCode, st.landcode AS stationCountry
FROM remote_order_diesel d
INNER JOIN foadmin_supplier s ON s.id = d.supplier_id
INNER JOIN foadmin_product p ON p.id = d.product_id
LEFT JOIN remote_customer v ON v.customer_id = d.customer_id
LEFT JOIN portalintercompany.remote_logisticsite st ON st.remote_site_code = d.external_station_code";

                DateTime effectiveToDate = toDate.HasValue ? toDate.Value : DateTime.Now;
                if (effectiveToDate < new DateTime(2000, 01, 01)) effectiveToDate = DateTime.Now;
                string fromDateParam = fromDate.HasValue ? fromDate.Value.ToString("yyyy-MM-dd") : string.Empty;
                if (string.IsNullOrWhiteSpace(fromDateParam)) fromDateParam = effectiveToDate.AddYears(-20).ToString("yyyy-MM-dd");
                string toDateParam = effectiveToDate.ToString("yyyy-MM-dd");

                sql += @" WHERE (@fromDate = '' OR d.delivery_date >= @fromDate) AND (@toDate = '' OR d.delivery_date < DATE_ADD(@toDate, INTERVAL 1 DAY))
ORDER BY d.delivery_date DESC, s.supplier_name ASC, d.order_no DESC;";

                using var conn = DatabaseHelper.CreateConnection();
                var rawRows = await Polly.Policy.Handle<Exception>().WaitAndRetryAsync(3, r => TimeSpan.FromSeconds(Math.Pow(2, r))).ExecuteAsync(() => conn.QueryAsync(sql, new { fromDate = fromDateParam, toDate = toDateParam }));

                var data = rawRows.Select(raw => new
                {
                    orderNo = raw.orderNo?.ToString(),
                    remoteOrderNo = raw.remoteOrderNo?.ToString(),
                    supplierName = raw.supplierName?.ToString(),
                    productName = raw.productName?.ToString(),
                    customerName = raw.customerName?.ToString(),
                    customerVatNo = raw.customerVatNo?.ToString(),
                    amountLitres = ParseApiSafeDecimal(raw.amountLitres),
                    amountNet = ParseApiSafeDecimal(raw.amountNet),
                    amountGross = ParseApiSafeDecimal(raw.amountGross),
                    discount = ParseApiSafeDecimal(raw.discount),
                    status = raw.status?.ToString(),
                    createBy = raw.createBy?.ToString(),
                    createdOn = FormatApiValidDateTime(raw.createdOn),
                    deliveryDate = FormatApiValidDate(raw.deliveryDate),
                    deliveryTime = FormatApiSafeTime(raw.deliveryTime),
                    supplierSiteCode = raw.supplierSiteCode?.ToString(),
                    stationSiteCode = raw.stationSiteCode?.ToString(),
                    vatRate = ParseApiSafeDecimal(raw.vatRate),
                    currency = raw.currency?.ToString(),
                    supplierAddress = StripLeadingPrefixRun((raw.supplierAddress ?? "").ToString().Trim()),
                    supplierAreaCode = raw.supplierAreaCode?.ToString(),
                    customerAddress = raw.customerAddress?.ToString(),
                    stationAddress = StripLeadingPrefixRun((raw.stationAddress ?? "").ToString().Trim()),
                    stationAreaCode = raw.stationAreaCode?.ToString(),
                    stationCountry = raw.stationCountry?.ToString()
                });

                return Ok(new { Success = true, Data = data });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching subcontractor diesel orders");
                return StatusCode(500, new { Success = false, Message = "Error fetching subcontractor diesel orders." });
            }
        }

        [HttpGet("washbays/orders")]
        public async Task<IActionResult> GetSubcontractorWashbayOrders([FromQuery] DateTime? fromDate = null, [FromQuery] DateTime? toDate = null)
        {
            var (authenticated, authMessage, _) = await AuthenticateTokenAsync("washbays");
            if (!authenticated) return Unauthorized(new { Success = false, Message = authMessage });
            try
            {
                var sql = @"
SELECT r.order_no AS orderNo, f.recordName AS supplierName, 'Wassen' AS productName, c.customer_name AS customerName, c.remote_customer_vat_no AS customerVatNo, 1 AS amount, 0 AS discount, r.status, 'API' AS createBy, r.created_on AS createdOn, r.remote_order_no AS remoteOrderNo, r.customer_arrival_date AS loadingDate, r.customer_arrival_time AS loadingTime, r.supplier_site_code AS supplierSiteCode, '' AS loadingSiteCode, '' AS deliverySiteCode, r.supplier_reference_no AS courseReferenceNo, 0 AS vatRate, 'EUR' AS currency,
CONCAT_WS(' ', sc.street1, sc.street2, sc.street3, sc.street4, sc.street5) AS supplierAddress, sc.postal_code AS supplierAreaCode,
CONCAT_WS(' ', NULLIF(r.customer_street,''), NULLIF(r.customer_street2,''), NULLIF(r.customer_street3,''), NULLIF(r.customer_street4,''), NULLIF(r.customer_street5,'')) AS customerAddress,
'' AS loadingAddress, '' AS loadingAreaCode, '' AS loadingCountry
FROM remote_order_washbay r
INNER JOIN foadmin_product p ON p.id = r.product_id
LEFT JOIN remote_customer c ON c.customer_id = r.customer_id
LEFT JOIN roadrunnerfolders.foadmin_logisticsite_fo f ON f.recordNo = r.supplier_site_no
LEFT JOIN roadrunnerbv_sourcedata.SUMMASUPP_WashlocationSettingsData sc ON sc.supplier_id = r.supplier_id";

                var fromDateParam = fromDate.HasValue ? fromDate.Value.ToString("yyyy-MM-dd") : "";
                DateTime effectiveToDate = toDate.HasValue ? toDate.Value : DateTime.Now;
                if (string.IsNullOrWhiteSpace(fromDateParam) && effectiveToDate < new DateTime(2000, 01, 01)) { fromDateParam = DateTime.Now.AddDays(-14).ToString("yyyy-MM-dd"); effectiveToDate = DateTime.Now; }
                if (effectiveToDate < new DateTime(2000, 01, 01)) effectiveToDate = DateTime.Now;
                sql += @" WHERE (@fromDate = '' OR r.customer_arrival_date >= @fromDate) AND (@toDate = '' OR r.customer_arrival_date < DATE_ADD(@toDate, INTERVAL 1 DAY)) ORDER BY r.customer_arrival_date DESC, r.supplier_site_code ASC, r.order_no DESC;";

                using var conn = DatabaseHelper.CreateConnection();
                var rawRows = await conn.QueryAsync(sql, new { fromDate = fromDateParam, toDate = effectiveToDate == DateTime.MinValue ? "" : effectiveToDate.ToString("yyyy-MM-dd") });
                var data = rawRows.Select(raw => new
                {
                    orderNo = raw.orderNo?.ToString(),
                    supplierName = raw.supplierName?.ToString(),
                    productName = raw.productName?.ToString(),
                    customerName = raw.customerName?.ToString(),
                    customerVatNo = raw.customerVatNo?.ToString(),
                    amount = ParseApiSafeDecimal(raw.amount),
                    discount = ParseApiSafeDecimal(raw.discount),
                    status = raw.status?.ToString(),
                    createBy = raw.createBy?.ToString(),
                    createdOn = FormatApiValidDateTime(raw.createdOn),
                    remoteOrderNo = raw.remoteOrderNo?.ToString(),
                    loadingDate = FormatApiValidDate(raw.loadingDate),
                    loadingTime = FormatApiSafeTime(raw.loadingTime),
                    supplierSiteCode = raw.supplierSiteCode?.ToString(),
                    loadingSiteCode = raw.loadingSiteCode?.ToString(),
                    deliverySiteCode = raw.deliverySiteCode?.ToString(),
                    courseReferenceNo = raw.courseReferenceNo?.ToString(),
                    vatRate = ParseApiSafeDecimal(raw.vatRate),
                    currency = raw.currency?.ToString(),
                    supplierAddress = StripLeadingPrefixRun((raw.supplierAddress ?? "").ToString().Trim()),
                    supplierAreaCode = raw.supplierAreaCode?.ToString(),
                    customerAddress = raw.customerAddress?.ToString(),
                    loadingAddress = StripLeadingPrefixRun((raw.loadingAddress ?? "").ToString().Trim()),
                    loadingAreaCode = raw.loadingAreaCode?.ToString(),
                    loadingCountry = raw.loadingCountry?.ToString()
                });

                return Ok(new { Success = true, Data = data });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching subcontractor washbay orders");
                return StatusCode(500, new { Success = false, Message = "Error fetching subcontractor washbay orders." });
            }
        }

        [HttpPut("diesel/orders/{orderNo}/reference")]
        public async Task<IActionResult> UpdateSubcontractorDieselOrderReference(int orderNo, [FromBody] UpdateSupplierDieselReferenceDto? body)
        {
            var (authenticated, authMessage, _) = await AuthenticateTokenAsync("diesel");
            if (!authenticated) return Unauthorized(new { Success = false, Message = authMessage });
            if (body == null) return BadRequest(new { Success = false, Message = "Invalid request payload." });
            try
            {
                var orderReference = (body.OrderReference ?? "").Trim();
                if (string.IsNullOrWhiteSpace(orderReference)) return BadRequest(new { Success = false, Message = "OrderReference is required." });

                const string sql = @"
UPDATE remote_order_diesel
SET course_reference = @OrderReference
WHERE order_no = @OrderNo;";

                using var conn = DatabaseHelper.CreateConnection();
                var rowsAffected = await Polly.Policy.Handle<Exception>().WaitAndRetryAsync(3, r => TimeSpan.FromSeconds(Math.Pow(2, r))).ExecuteAsync(() => conn.ExecuteAsync(sql, new { OrderReference = orderReference, OrderNo = orderNo }));
                return Ok(new { Success = true, RowsAffected = rowsAffected });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating subcontractor diesel reference");
                return StatusCode(500, new { Success = false, Message = "Error updating subcontractor diesel reference." });
            }
        }

        [HttpGet("diesel/invoiced-orders")]
        public async Task<IActionResult> GetInvoicedSubcontractorDieselOrders([FromQuery] int days = 90, [FromQuery] string? orderNos = null)
        {
            var (authenticated, authMessage, _) = await AuthenticateTokenAsync("diesel");
            if (!authenticated) return Unauthorized(new { Success = false, Message = authMessage });
            try
            {
                var sql = @"
SELECT d.order_no AS orderNo, d.remote_order_no AS remoteOrderNo, d.course_reference AS referenceNo, d.total_amount_gross AS totalAmountGross, d.total_amount_net AS totalAmountNet, d.invoice_pdf_blob AS invoicePdfBlob, 'diesel' AS orderType
FROM remote_order_diesel d
WHERE d.status = '200' AND d.invoice_pdf_blob IS NOT NULL AND d.invoice_pdf_blob <> ''";

                DateTime effectiveToDate = DateTime.Now;
                DateTime fromDateVal = effectiveToDate.AddDays(-90);
                if (days != 90)
                {
                    if (days <= 0) days = 90;
                    fromDateVal = DateTime.Now.AddDays(-days);
                }
                string fromDateParam = fromDateVal.ToString("yyyy-MM-dd");
                string toDateParam = effectiveToDate.ToString("yyyy-MM-dd");

                var parameters = new DynamicParameters();
                parameters.Add("@fromDate", fromDateParam);
                parameters.Add("@toDate", toDateParam);
                sql += " AND (@fromDate = '' OR d.delivery_date >= @fromDate) AND (@toDate = '' OR d.delivery_date < DATE_ADD(@toDate, INTERVAL 1 DAY))";

                if (!string.IsNullOrWhiteSpace(orderNos))
                {
                    var list = orderNos.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
                    if (list.Count > 0) { sql += " AND d.order_no IN @ordernos"; parameters.Add("@ordernos", list); }
                }

                using var conn = DatabaseHelper.CreateConnection();
                var rawInvoices = await Polly.Policy.Handle<Exception>().WaitAndRetryAsync(3, r => TimeSpan.FromSeconds(Math.Pow(2, r))).ExecuteAsync(() => conn.QueryAsync(sql, parameters));

                var data = new List<object>();
                foreach (var raw in rawInvoices)
                {
                    var filePath = Path.Combine(Directory.GetCurrentDirectory(), "generatedpdfs", raw.invoicePdfBlob?.ToString());
                    if (System.IO.File.Exists(filePath))
                    {
                        byte[] pdfBytes = System.IO.File.ReadAllBytes(filePath);
                        object invoiceProof = (object?)null;

                        if (raw.invoiceProofPdfBlob != null)
                        {
                            var proofFilePath = Path.Combine(Directory.GetCurrentDirectory(), "generatedpdfs", raw.invoiceProofPdfBlob?.ToString());
                            if (System.IO.File.Exists(proofFilePath))
                            {
                                byte[] proofPdfBytes = System.IO.File.ReadAllBytes(proofFilePath);
                                invoiceProof = new { data = Convert.ToBase64String(proofPdfBytes), filename = raw.invoiceProofPdfBlob?.ToString() };
                            }
                        }

                        data.Add(new
                        {
                            orderNo = raw.orderNo?.ToString(),
                            remoteOrderNo = raw.remoteOrderNo?.ToString(),
                            referenceNo = raw.referenceNo?.ToString(),
                            totalAmountGross = raw.totalAmountGross,
                            totalAmountNet = raw.totalAmountNet,
                            invoicePdf = new { data = Convert.ToBase64String(pdfBytes), filename = raw.invoicePdfBlob?.ToString() },
                            invoiceProof = invoiceProof,
                            orderType = raw.orderType?.ToString()
                        });
                    }
                }

                return Ok(new { Success = true, Data = data });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching invoiced subcontractor diesel orders");
                return StatusCode(500, new { Success = false, Message = "Error fetching invoiced subcontractor diesel orders." });
            }
        }

        [HttpGet("washbays/invoiced-orders")]
        public async Task<IActionResult> GetInvoicedSubcontractorWashbayOrders([FromQuery] int days = 90, [FromQuery] string? orderNos = null)
        {
            var (authenticated, authMessage, _) = await AuthenticateTokenAsync("washbays");
            if (!authenticated) return Unauthorized(new { Success = false, Message = authMessage });
            try
            {
                var sql = @"
SELECT w.order_no AS orderNo, w.remote_order_no AS remoteOrderNo, w.supplier_reference_no AS referenceNo, w.rate_net AS rateNet, w.rate_gross AS rateGross, w.invoice_pdf_blob AS invoicePdfBlob, w.vat_rate AS vatRate, 'wash' AS orderType
FROM remote_order_washbay w
WHERE w.status = '200' AND w.invoice_pdf_blob IS NOT NULL AND w.invoice_pdf_blob <> ''";

                DateTime effectiveToDate = DateTime.Now;
                DateTime fromDateVal = effectiveToDate.AddDays(-90);
                if (days != 90)
                {
                    if (days <= 0) days = 90;
                    fromDateVal = DateTime.Now.AddDays(-days);
                }
                string fromDateParam = fromDateVal.ToString("yyyy-MM-dd");
                string toDateParam = effectiveToDate.ToString("yyyy-MM-dd");

                var parameters = new DynamicParameters();
                parameters.Add("@fromDate", fromDateParam);
                parameters.Add("@toDate", toDateParam);
                sql += " AND (@fromDate = '' OR w.customer_arrival_date >= @fromDate) AND (@toDate = '' OR w.customer_arrival_date < DATE_ADD(@toDate, INTERVAL 1 DAY))";

                if (!string.IsNullOrWhiteSpace(orderNos))
                {
                    var list = orderNos.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
                    if (list.Count > 0) { sql += " AND w.order_no IN @ordernos"; parameters.Add("@ordernos", list); }
                }

                using var conn = DatabaseHelper.CreateConnection();
                var rawInvoices = await Polly.Policy.Handle<Exception>().WaitAndRetryAsync(3, r => TimeSpan.FromSeconds(Math.Pow(2, r))).ExecuteAsync(() => conn.QueryAsync(sql, parameters));

                var data = new List<object>();
                foreach (var raw in rawInvoices)
                {
                    var filePath = Path.Combine(Directory.GetCurrentDirectory(), "generatedpdfs", raw.invoicePdfBlob?.ToString());
                    if (System.IO.File.Exists(filePath))
                    {
                        byte[] pdfBytes = System.IO.File.ReadAllBytes(filePath);
                        object invoiceProof = null;

                        if (raw.invoiceProofPdfBlob != null)
                        {
                            var proofFilePath = Path.Combine(Directory.GetCurrentDirectory(), "generatedpdfs", raw.invoiceProofPdfBlob?.ToString());
                            if (System.IO.File.Exists(proofFilePath))
                            {
                                byte[] proofPdfBytes = System.IO.File.ReadAllBytes(proofFilePath);
                                invoiceProof = new { data = Convert.ToBase64String(proofPdfBytes), filename = raw.invoiceProofPdfBlob?.ToString() };
                            }
                        }

                        data.Add(new
                        {
                            orderNo = raw.orderNo?.ToString(),
                            remoteOrderNo = raw.remoteOrderNo?.ToString(),
                            referenceNo = raw.referenceNo?.ToString(),
                            rateNet = raw.rateNet,
                            rateGross = raw.rateGross,
                            invoicePdf = new { data = Convert.ToBase64String(pdfBytes), filename = raw.invoicePdfBlob?.ToString() },
                            invoiceProof = invoiceProof,
                            orderType = raw.orderType?.ToString()
                        });
                    }
                }

                return Ok(new { Success = true, Data = data });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching invoiced subcontractor washbay orders");
                return StatusCode(500, new { Success = false, Message = "Error fetching invoiced subcontractor washbay orders." });
            }
        }

        [HttpPost("washbays/orders")]
        public async Task<IActionResult> CreateWashbayOrder([FromBody] CreateIntercompanyWashbayOrderRequestDto? body)
        {
            var (authenticated, authMessage, _) = await AuthenticateTokenAsync("washbays");
            if (!authenticated) return Unauthorized(new { Success = false, Message = authMessage });
            if (body == null) return BadRequest(new { Success = false, Message = "Invalid request payload." });
            if (_washbayInvoicingService == null) return StatusCode(500, new { Success = false, Message = "Washbay Invoicing Service is not available." });

            try
            {
                var result = await _washbayInvoicingService.CreateIntercompanyWashbayOrderAsync(body);
                return Ok(new { Success = result.Success, Message = result.Message, RemoteOrderNo = result.RemoteOrderNo });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating intercompany washbay order");
                return StatusCode(500, new { Success = false, Message = ex.Message });
            }
        }

        [HttpPost("washbays/invoices/sync")]
        public async Task<IActionResult> SyncWashbayInvoice([FromBody] SyncIntercompanyWashbayInvoiceRequestDto? body)
        {
            var (authenticated, authMessage, _) = await AuthenticateTokenAsync("washbays");
            if (!authenticated) return Unauthorized(new { Success = false, Message = authMessage });
            if (body == null) return BadRequest(new { Success = false, Message = "Invalid request payload." });
            if (_washbayInvoicingService == null) return StatusCode(500, new { Success = false, Message = "Washbay Invoicing Service is not available." });

            try
            {
                var orderNo = body.OrderNo;
                var remoteOrderNo = (body.RemoteOrderNo ?? "").Trim();
                var amount = body.Amount;
                var invoiceNo = (body.InvoiceNo ?? "").Trim();
                var supplierCode = (body.SupplierCode ?? "").Trim();

                // Fall back to RemoteOrderNo when no OrderNo was provided
                if (orderNo <= 0 && !string.IsNullOrWhiteSpace(remoteOrderNo))
                {
                    int.TryParse(remoteOrderNo, out orderNo);
                }

                if (orderNo > 0)
                {
                    var result = await _washbayInvoicingService.CompleteIntercompanySettlementAndEmailAsync(
                        orderNo, invoiceNo, amount, supplierCode);
                    return Ok(new { Success = result.Success, OrderNo = orderNo, RemoteOrderNo = remoteOrderNo, Message = result.Message });
                }

                return BadRequest(new { Success = false, Message = "No valid order number provided." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error syncing intercompany washbay invoice");
                return StatusCode(500, new { Success = false, Message = ex.Message });
            }
        }
    }
}
