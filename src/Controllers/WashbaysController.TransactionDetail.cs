/*
 * Serves one washbay order as a detail view and runs auto-invoicing for an order, both through the
 * shared connection factory. The GET action runs three queries in order on one connection: the
 * order header with its joined names, the wash types with prices, and the trailers. The wash-type
 * query needs the depot and date read from the header, so the header must be fetched first. The
 * POST action passes the order number, the current user and any supplied invoice numbers to
 * ExecuteAutoInvoiceAsync, and writes an audit entry only when that call succeeds.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        // 1. Fetch detail for a single washbay order
        // GET: /api/Washbays/transactions/{orderNo}
        [HttpGet("transactions/{orderNo:int}")]
        public async Task<IActionResult> GetTransactionById(int orderNo)
        {
            // Every database failure in the three queries ends in the catch below. A missing order
            // is not an exception and is returned as a 404 from inside the try.
            try
            {
                // One connection serves all three queries, which run one after another and never
                // overlap. It is disposed when the try block is left.
                using var connection = _dbConnectionFactory.CreateConnection();

                // Most columns are selected once under each spelling (PascalCase, camelCase and
                // sometimes all lowercase), so a caller using any of those names finds the value.
                // The LEFT JOINs keep the order when its customer, depot or user rows are missing,
                // and those name columns then come back null. Null flags default to 'N',
                // ManualTran defaults to 'Y', amounts default to 0 and VAT percentages to 15.00.
                // MainPriceType takes the customer's value when one exists. With no customer row,
                // a subcode of ' 999999 ' trims to '999999' and gives 0, while '120045' gives 1.
                const string orderSql = @"
                    SELECT 
                        dt.*,
                        sg.crname,
                        sg.crname AS crName,
                        sg.crname AS subName,
                        sg.crname AS CustomerName,
                        sg.crnumber AS CustomerCode,
                        COALESCE(sg.mainpricetype, CASE WHEN TRIM(dt.subcode) IN ('999999', '0') THEN 0 ELSE 1 END) AS MainPriceType,
                        COALESCE(sg.mainpricetype, CASE WHEN TRIM(dt.subcode) IN ('999999', '0') THEN 0 ELSE 1 END) AS mainPriceType,
                        dd.depotname,
                        dd.depotname AS depotName,
                        dd.depotname AS DepotName,
                        u.slnname,
                        u.slnname AS slnName,
                        u.slnname AS captureByName,
                        u.slnname AS CaptureByName,
                        cwe.slnname AS CancelByName,
                        COALESCE(dt.ORDERNO, 0) AS OrderNo,
                        COALESCE(dt.ORDERNO, 0) AS orderNo,
                        dt.HORSEREGNO AS HorseRegNo,
                        dt.HORSEREGNO AS horseRegNo,
                        dt.FLEETNO AS FleetNo,
                        dt.FLEETNO AS fleetNo,
                        dt.ORDERDATE AS OrderDate,
                        dt.ORDERDATE AS orderDate,
                        COALESCE(dt.MANUALTRAN, 'Y') AS ManualTran,
                        COALESCE(dt.MANUALTRAN, 'Y') AS manualTran,
                        dt.DEPOTCODE AS DepotCode,
                        dt.DEPOTCODE AS depotCode,
                        COALESCE(dt.DEPOTPRICE, 0) AS DepotPrice,
                        COALESCE(dt.DEPOTPRICE, 0) AS depotPrice,
                        COALESCE(dt.AMOUNT, 0) AS Amount,
                        COALESCE(dt.AMOUNT, 0) AS amount,
                        COALESCE(dt.AMOUNT, 0) AS TotalAmount,
                        COALESCE(dt.AMOUNT, 0) AS totalAmount,
                        dt.SUBCODE AS SubCode,
                        dt.SUBCODE AS subCode,
                        dt.CAPTUREDATETIME AS CaptureDateTime,
                        dt.CAPTUREDATETIME AS captureDateTime,
                        dt.CAPTUREBY AS CaptureBy,
                        dt.CAPTUREBY AS captureBy,
                        COALESCE(dt.CANCELORDER, 'N') AS CancelOrder,
                        COALESCE(dt.CANCELORDER, 'N') AS cancelOrder,
                        COALESCE(dt.CANCELORDER, 'N') AS cancelorder,
                        dt.CANCELBY AS CancelBy,
                        dt.CANCELBY AS cancelBy,
                        dt.CANCELDATETIME AS CancelDateTime,
                        dt.CANCELDATETIME AS cancelDateTime,
                        dt.PASTELREF AS PastelRef,
                        dt.PASTELREF AS pastelRef,
                        dt.PASTELREF AS pastelref,
                        COALESCE(dt.EXPORTED, 'N') AS Exported,
                        COALESCE(dt.EXPORTED, 'N') AS exported,
                        dt.DOCKET AS Docket,
                        dt.DOCKET AS docket,
                        dt.LOADCON AS LoadCon,
                        dt.LOADCON AS loadCon,
                        dt.DRIVER AS Driver,
                        dt.DRIVER AS driver,
                        dt.TIMEIN AS TimeIn,
                        dt.TIMEIN AS timeIn,
                        dt.TIMEOUT AS TimeOut,
                        dt.TIMEOUT AS timeOut,
                        dt.MEMO AS Memo,
                        dt.MEMO AS memo,
                        dt.PREVCOMMODITY AS PrevCommodity,
                        dt.PREVCOMMODITY AS prevCommodity,
                        dt.PREVCOMMDESC AS PrevCommDesc,
                        dt.PREVCOMMDESC AS prevCommDesc,
                        dt.NEXTCOMMODITY AS NextCommodity,
                        dt.NEXTCOMMODITY AS nextCommodity,
                        dt.NEXTCOMMDESC AS NextCommDesc,
                        dt.NEXTCOMMDESC AS nextCommDesc,
                        dt.VEHGROUP AS VehGroup,
                        dt.VEHGROUP AS vehGroup,
                        dt.VEHTYPES AS VehTypes,
                        dt.VEHTYPES AS vehTypes,
                        dt.COSTGROUP AS CostGroup,
                        dt.COSTGROUP AS costGroup,
                        dt.externalorderno AS ExternalOrderNo,
                        dt.externalorderno AS externalOrderNo,
                        COALESCE(dt.CINVOICED, 'N') AS CInvoiced,
                        COALESCE(dt.CINVOICED, 'N') AS cInvoiced,
                        COALESCE(dt.CINVOICED, 'N') AS cinvoiced,
                        dt.CINVNO AS CInvNo,
                        dt.CINVNO AS cInvNo,
                        dt.CINVNO AS cinvno,
                        dt.CINVDATE AS CInvDate,
                        dt.CINVDATE AS cInvDate,
                        dt.CINVPERIOD AS CInvPeriod,
                        dt.CINVPERIOD AS cInvPeriod,
                        COALESCE(dt.CINVEXCL, 0) AS CInvExcl,
                        COALESCE(dt.CINVEXCL, 0) AS cInvExcl,
                        COALESCE(dt.CINVVAT, 0) AS CInvVat,
                        COALESCE(dt.CINVVAT, 0) AS cInvVat,
                        COALESCE(dt.CINVINCL, 0) AS CInvIncl,
                        COALESCE(dt.CINVINCL, 0) AS cInvIncl,
                        COALESCE(dt.CVATPERC, 15.00) AS CVatPerc,
                        COALESCE(dt.CVATPERC, 15.00) AS cVatPerc,
                        COALESCE(dt.SINVOICED, 'N') AS SInvoiced,
                        COALESCE(dt.SINVOICED, 'N') AS sInvoiced,
                        COALESCE(dt.SINVOICED, 'N') AS sinvoiced,
                        dt.SINVNO AS SInvNo,
                        dt.SINVNO AS sInvNo,
                        dt.SINVNO AS sinvno,
                        dt.SINVDATE AS SInvDate,
                        dt.SINVDATE AS sInvDate,
                        dt.SINVPERIOD AS SInvPeriod,
                        dt.SINVPERIOD AS sInvPeriod,
                        COALESCE(dt.SINVEXCL, 0) AS SInvExcl,
                        COALESCE(dt.SINVEXCL, 0) AS sInvExcl,
                        COALESCE(dt.SINVVAT, 0) AS SInvVat,
                        COALESCE(dt.SINVVAT, 0) AS sInvVat,
                        COALESCE(dt.SINVINCL, 0) AS SInvIncl,
                        COALESCE(dt.SINVINCL, 0) AS sInvIncl,
                        COALESCE(dt.SVATPERC, 15.00) AS SVatPerc,
                        COALESCE(dt.SVATPERC, 15.00) AS sVatPerc,
                        COALESCE(dt.ORDERCOMP, 'N') AS OrderComp,
                        COALESCE(dt.ORDERCOMP, 'N') AS orderComp,
                        dt.SUPPLIERCODE AS SupplierCode,
                        dt.SUPPLIERCODE AS supplierCode,
                        COALESCE(dt.ORDERCOSTPRICE, 0) AS OrderCostPrice,
                        COALESCE(dt.ORDERCOSTPRICE, 0) AS orderCostPrice,
                        COALESCE(dt.INVOICECOSTPRICE, 0) AS InvoiceCostPrice,
                        COALESCE(dt.INVOICECOSTPRICE, 0) AS invoiceCostPrice,
                        dt.controllernotification AS ControllerNotification,
                        dt.controllernotification AS controllerNotification,
                        dt.acontrollernotification AS AControllerNotification,
                        dt.acontrollernotification AS aControllerNotification,
                        dt.controller_telegram_id AS ControllerTelegramId,
                        dt.controller_telegram_id AS controllerTelegramId,
                        dt.acontroller_telegram_id AS AControllerTelegramId,
                        dt.acontroller_telegram_id AS aControllerTelegramId
                    FROM washbaytrans dt
                    LEFT OUTER JOIN subgeneralinfo sg ON sg.crnumber = dt.subcode
                    LEFT OUTER JOIN washbay_depots dd ON dd.depotcode = dt.depotcode
                    LEFT OUTER JOIN workemail u ON u.slncode = dt.captureby
                    LEFT OUTER JOIN workemail cwe ON cwe.slncode = dt.cancelby
                    WHERE dt.ORDERNO = @OrderNo;";

                // Without a type argument, Dapper returns a dynamic row, or null when no row
                // matches. If several rows share the order number, only the first is used.
                var order = await connection.QueryFirstOrDefaultAsync(orderSql, new { OrderNo = orderNo });

                // Stops before the wash-type and trailer queries, because their parameters come
                // from this row.
                if (order == null)
                {
                    return NotFound(new { message = $"Washbay order #{orderNo} was not found." });
                }

                // The CONCAT fallback gives a wash type that has no name row the label 'Wash Type
                // #' plus its number. Each price subquery picks one pricelist row. It matches the
                // line's own depot, or the order's depot when the line depot is 0 or null, and the
                // wash type, and its date range must cover the order date (a null TODATE is
                // open-ended). Confirmed prices are ranked first, then the later TODATE, then the
                // later FROMDATE. The four columns differ only in fallback order. For example,
                // STDPRICE 0, DEBSUBPRICE 250, COSTPRICE 180 and SPECIALPRICE null give subPrice
                // 250, dedicatedPrice 250 and specialPrice 180. When no pricelist row matches, all
                // four prices are null.
                const string washTypesSql = @"
                    SELECT 
                        wot.WASHTYPE AS WashType,
                        wot.DEPOTCODE AS DepotCode,
                        COALESCE(wt.NAME, CONCAT('Wash Type #', wot.WASHTYPE)) AS WashTypeName,
                        (SELECT COALESCE(wp.COSTPRICE, 0) FROM washbay_pricelist wp WHERE wp.DEPOTCODE = COALESCE(NULLIF(wot.DEPOTCODE, 0), @DepotCode) AND wp.WASHTYPE = wot.WASHTYPE AND wp.FROMDATE <= @OrderDate AND (wp.TODATE >= @OrderDate OR wp.TODATE IS NULL) ORDER BY CASE WHEN UPPER(TRIM(COALESCE(wp.PRICECONFIRMED, 'N'))) = 'Y' THEN 0 ELSE 1 END, wp.TODATE DESC, wp.FROMDATE DESC LIMIT 1) AS costPrice,
                        (SELECT COALESCE(NULLIF(wp.STDPRICE, 0), NULLIF(wp.DEBSUBPRICE, 0), wp.COSTPRICE, 0) FROM washbay_pricelist wp WHERE wp.DEPOTCODE = COALESCE(NULLIF(wot.DEPOTCODE, 0), @DepotCode) AND wp.WASHTYPE = wot.WASHTYPE AND wp.FROMDATE <= @OrderDate AND (wp.TODATE >= @OrderDate OR wp.TODATE IS NULL) ORDER BY CASE WHEN UPPER(TRIM(COALESCE(wp.PRICECONFIRMED, 'N'))) = 'Y' THEN 0 ELSE 1 END, wp.TODATE DESC, wp.FROMDATE DESC LIMIT 1) AS subPrice,
                        (SELECT COALESCE(NULLIF(wp.DEBSUBPRICE, 0), NULLIF(wp.STDPRICE, 0), wp.COSTPRICE, 0) FROM washbay_pricelist wp WHERE wp.DEPOTCODE = COALESCE(NULLIF(wot.DEPOTCODE, 0), @DepotCode) AND wp.WASHTYPE = wot.WASHTYPE AND wp.FROMDATE <= @OrderDate AND (wp.TODATE >= @OrderDate OR wp.TODATE IS NULL) ORDER BY CASE WHEN UPPER(TRIM(COALESCE(wp.PRICECONFIRMED, 'N'))) = 'Y' THEN 0 ELSE 1 END, wp.TODATE DESC, wp.FROMDATE DESC LIMIT 1) AS dedicatedPrice,
                        (SELECT COALESCE(NULLIF(wp.SPECIALPRICE, 0), NULLIF(wp.STDPRICE, 0), wp.COSTPRICE, 0) FROM washbay_pricelist wp WHERE wp.DEPOTCODE = COALESCE(NULLIF(wot.DEPOTCODE, 0), @DepotCode) AND wp.WASHTYPE = wot.WASHTYPE AND wp.FROMDATE <= @OrderDate AND (wp.TODATE >= @OrderDate OR wp.TODATE IS NULL) ORDER BY CASE WHEN UPPER(TRIM(COALESCE(wp.PRICECONFIRMED, 'N'))) = 'Y' THEN 0 ELSE 1 END, wp.TODATE DESC, wp.FROMDATE DESC LIMIT 1) AS specialPrice
                    FROM washordertypes wot
                    LEFT OUTER JOIN washtypes wt ON wt.`NO` = wot.WASHTYPE
                    WHERE wot.ORDERNO = @OrderNo;";

                // DepotCode becomes 0 when the order has none, so such an order only finds prices
                // through line-level depots. Only the date part of OrderDate is passed, which
                // makes the FROMDATE/TODATE comparisons date-based. If the order has no date,
                // today's date is used instead.
                var washTypes = await connection.QueryAsync(washTypesSql, new
                {
                    OrderNo = orderNo,
                    DepotCode = Convert.ToInt32(order.DepotCode ?? 0),
                    OrderDate = order.OrderDate != null ? Convert.ToDateTime(order.OrderDate).Date : DateTime.Today
                });

                // Trailers come back in TRAILERPOS order, so the first element is the lowest
                // position.
                const string trailersSql = @"
                    SELECT 
                        AUTONO AS AutoNo,
                        WASHBAYORDER AS WashbayOrder,
                        TRAILERREGNO AS TrailerRegNo,
                        TRAILERPOS AS TrailerPos
                    FROM washbaytrailers
                    WHERE WASHBAYORDER = @OrderNo
                    ORDER BY TRAILERPOS ASC;";

                // This query needs only the order number, so it does not depend on the header's
                // values.
                var trailers = await connection.QueryAsync(trailersSql, new { OrderNo = orderNo });
                // Holding both result sets as IEnumerable<dynamic> gives the anonymous response
                // fixed property types.
                IEnumerable<dynamic> washTypeList = washTypes;
                IEnumerable<dynamic> trailerList = trailers;

                // The response nests the full header row under order and adds two arrays. An order
                // with no wash types or trailers yields empty arrays, not nulls.
                return Ok(new
                {
                    order,
                    washTypes = washTypeList,
                    trailers = trailerList
                });
            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller alongside a fixed description.
                return StatusCode(500, new
                {
                    message = "Failed to retrieve washbay transaction detail",
                    error = ex.Message
                });
            }
        }

        /// <summary>
        /// Auto-invoices one order. The body is optional, and when it is absent both invoice
        /// numbers are passed on as null.
        /// </summary>
        [HttpPost("transactions/{orderNo:int}/auto-invoice")]
        public async Task<IActionResult> AutoInvoiceTransaction(int orderNo, [FromBody] AutoInvoiceRequest request = null)
        {
            // Exceptions from the invoicing call and from the audit write both end in the 500
            // response below.
            try
            {
                // The same connection is handed to ExecuteAutoInvoiceAsync, so that method works
                // on this connection and not on one of its own.
                using var connection = _dbConnectionFactory.CreateConnection();
                // userCode goes to both the invoicing call and the audit entry, while userName is
                // used only for the audit entry.
                var (userCode, userName) = GetCurrentUserInfo();
                // request?. turns a missing body into null invoice numbers instead of throwing.
                var res = await ExecuteAutoInvoiceAsync(connection, orderNo, userCode, request?.CInvNo, request?.SInvNo);
                // A failed result returns 400 with its message, and no audit entry is written for
                // it.
                if (!res.Success)
                    return BadRequest(new { message = res.Message });

                // The audit entry records no previous value and stores the whole result as the new
                // value. When the result has no message, a default text naming the order is used.
                // The audit runs after invoicing has already completed, so an exception thrown
                // here yields a 500 even though the order was invoiced.
                await _auditService.LogAsync(
                    "washbaytrans",
                    orderNo.ToString(),
                    "AUTO_INVOICE_WASHBAY_ORDER",
                    HttpContext,
                    null,
                    res,
                    res.Message ?? $"Auto-invoiced washbay order #{orderNo}",
                    userCode,
                    userName);

                // Returns the same result object that was stored in the audit entry.
                return Ok(res);
            }
            catch (Exception ex)
            {
                // The exception text is exposed in the error field, as in the GET action.
                return StatusCode(500, new
                {
                    message = "Failed to auto-invoice washbay order",
                    error = ex.Message
                });
            }
        }
    }
}
