/*
 * Serves an HTTP GET that lists up to 500 non-cancelled washbay orders for the subcontractor
 * linked to the caller's token, within a date range. The action authenticates the token, resolves
 * the supplier code on the same connection, then runs one order query and two batched lookups for
 * wash types and trailers keyed by order number. Those lookups fill dictionaries that the final
 * projection joins back onto each order, using an empty list where nothing matched. The response
 * wraps the orders with the resolved code and their count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyApiController : ControllerBase
{
    [HttpGet("washbays/orders")]
    public async Task<IActionResult> GetOrders(
        [FromQuery] DateTime? fromDate,
        [FromQuery] DateTime? toDate)
    {
        (bool value, string message, dynamic? clientId) auth = await AuthenticateTokenAsync("washbays");
        // A failed token check returns 401 before any database work.
        if (!auth.value) return Unauthorized(new { success = false, message = auth.message });

        // This one connection is disposed when the method returns and is shared by the code lookup
        // and all three queries.
        using var con = _dbConnectionFactory.CreateConnection();
        // An empty or whitespace code means the token has no subcontractor link, so the request
        // stops with 400.
        string supplierCode = await ResolveAuthenticatedSubCodeAsync(con, auth.clientId);
        if (string.IsNullOrWhiteSpace(supplierCode))
            return BadRequest(new { success = false, message = "Token is not linked to a valid subcontractor account (supplier_code) on supplier system." });

        // Default range: last 30 days
        var from = (fromDate.HasValue && fromDate.Value > DateTime.MinValue) ? fromDate.Value.Date : DateTime.Today.AddDays(-30);
        // Both bounds are cut to midnight, and a missing or MinValue bound falls back to today or
        // 30 days before it. Nothing checks that from is not after to, so a reversed range makes
        // BETWEEN match no rows.
        var to   = (toDate.HasValue   && toDate.Value   > DateTime.MinValue) ? toDate.Value.Date   : DateTime.Today;

        // DATE() drops the time from ORDERDATE, so an order late on the to-date still matches. A
        // null CANCELORDER counts as not cancelled. Sorting newest first before LIMIT 500 means
        // any older orders beyond that cap are left out without notice.
        const string sql = @"
                SELECT
                    wt.ORDERNO AS orderNo,
                    wt.ORDERDATE AS orderDate,
                    TRIM(COALESCE(wt.HORSEREGNO, '')) AS horseRegNo,
                    TRIM(COALESCE(wt.FLEETNO, '')) AS fleetNo,
                    COALESCE(wt.DEPOTCODE, 0) AS depotCode,
                    COALESCE(wd.DEPOTNAME, CONCAT('Washbay #', wt.DEPOTCODE)) AS depotName,
                    COALESCE(wt.DEPOTPRICE, 0) AS depotPrice,
                    COALESCE(wt.AMOUNT, 0) AS amount,
                    COALESCE(wt.CINVOICED, 'N') AS cInvoiced,
                    TRIM(COALESCE(wt.CINVNO, '')) AS cInvNo,
                    wt.CINVDATE AS cInvDate,
                    COALESCE(wt.CINVEXCL, 0) AS cInvExcl,
                    TRIM(COALESCE(wt.SUBCODE, '')) AS subCode,
                    TRIM(COALESCE(wt.DOCKET, '')) AS docketNo,
                    TRIM(COALESCE(wt.DRIVER, '')) AS driver,
                    TRIM(COALESCE(wt.PASTELREF, '')) AS pastelRef,
                    TRIM(COALESCE(wt.stsuborderno, '')) AS stSubOrderNo
                FROM washbaytrans wt
                LEFT JOIN washbay_depots wd ON wd.DEPOTCODE = wt.DEPOTCODE
                WHERE TRIM(wt.SUBCODE) = @SubCode
                  AND DATE(wt.ORDERDATE) BETWEEN @FromDate AND @ToDate
                  AND COALESCE(wt.CANCELORDER, 'N') != 'Y'
                ORDER BY wt.ORDERDATE DESC, wt.ORDERNO DESC
                LIMIT 500;";

        // The rows are materialised into a list because they are read twice: once for the order
        // numbers and once for the projection.
        var result = (await con.QueryAsync<dynamic>(sql, new { SubCode = supplierCode, FromDate = from, ToDate = to })).ToList();

        // Resolve wash types and trailers for each order
        var washTypesByOrder = new Dictionary<int, List<dynamic>>();
        var trailersByOrder = new Dictionary<int, List<dynamic>>();
        // With no orders, both lookups are skipped and every dictionary stays empty.
        if (result.Count > 0)
        {
            // Dapper expands this array into the IN @Nos list. Distinct keeps a repeated order
            // number from appearing twice in it.
            var orderNos = result.Select(r => (int)Convert.ToInt32(r.orderNo)).Distinct().ToArray();

            // Any exception here is swallowed. Orders added before the failure keep their entries,
            // and the rest get empty washTypes.
            try
            {
                // Include name
                var wtRows = await con.QueryAsync<dynamic>(@"
                        SELECT
                            wot.ORDERNO AS orderNo,
                            COALESCE(wot.WASHTYPE, 0) AS washType,
                            COALESCE(w.`NAME`, CONCAT('Wash Type #', wot.WASHTYPE)) AS washTypeName
                        FROM washordertypes wot
                        LEFT JOIN washtypes w ON w.`NO` = wot.WASHTYPE
                        WHERE wot.ORDERNO IN @Nos
                        ORDER BY wot.ORDERNO ASC, wot.WASHTYPE ASC;",
                    new { Nos = orderNos });

                // Rows arrive sorted by order and then wash type, so each per-order list keeps
                // wash types in ascending order.
                foreach (var wt in wtRows)
                {
                    var orderNo = (int)Convert.ToInt32(wt.orderNo);
                    if (!washTypesByOrder.TryGetValue(orderNo, out var list))
                    {
                        list = new List<dynamic>();
                        washTypesByOrder[orderNo] = list;
                    }
                    list.Add(new
                    {
                        washType     = Convert.ToInt32(wt.washType),
                        washTypeName = Convert.ToString(wt.washTypeName ?? "")?.Trim() ?? ""
                    });
                }
            }
            catch
            {
                // Gracefully skip if washordertypes/washtypes is not available.
            }

            // This follows the same batched and fail-soft pattern as the wash type lookup, but
            // applies it to trailers.
            try
            {
                var trailerRows = await con.QueryAsync<dynamic>(@"
                        SELECT
                            WASHBAYORDER AS orderNo,
                            TRIM(COALESCE(TRAILERREGNO, '')) AS trailerRegNo,
                            COALESCE(TRAILERPOS, 1) AS trailerPos
                        FROM washbaytrailers
                        WHERE WASHBAYORDER IN @Nos
                        ORDER BY WASHBAYORDER ASC, TRAILERPOS ASC;",
                    new { Nos = orderNos });

                foreach (var tw in trailerRows)
                {
                    int orderNo = Convert.ToInt32(tw.orderNo);
                    string regNo = Convert.ToString(tw.trailerRegNo ?? "")?.Trim() ?? "";
                    // Trailers with a blank registration are dropped. An order whose trailer rows
                    // are all blank ends up with an empty list.
                    if (string.IsNullOrEmpty(regNo)) continue;
                    if (!trailersByOrder.TryGetValue(orderNo, out var list))
                    {
                        list = new List<dynamic>();
                        trailersByOrder[orderNo] = list;
                    }
                    // A null TRAILERPOS was already turned into 1 by the query, so the conversion
                    // always gets a value.
                    list.Add(new { trailerRegNo = regNo, trailerPos = Convert.ToInt32(tw.trailerPos) });
                }
            }
            catch
            {
                // Gracefully skip if washbaytrailers is not available.
            }
        }

        var mapped = result.Select(r => {
                int orderNo = Convert.ToInt32(r.orderNo);
                // Orders missing from a dictionary get a new empty list, so washTypes and trailers
                // serialise as arrays rather than null.
                var wtypes     = washTypesByOrder.TryGetValue(orderNo, out var lw) ? lw : new List<dynamic>();
                var dtrailers  = trailersByOrder.TryGetValue(orderNo, out var lt)  ? lt : new List<dynamic>();
                return new {
                    orderNo       = orderNo,
                    orderDate     = r.orderDate,
                    horseRegNo    = (r.horseRegNo ?? "").ToString().Trim(),
                    fleetNo       = (r.fleetNo ?? "").ToString().Trim(),
                    docketNo      = (r.docketNo ?? "").ToString().Trim(),
                    depotCode     = Convert.ToInt32(r.depotCode),
                    depotName     = r.depotName,
                    depotPrice    = Convert.ToDecimal(r.depotPrice),
                    amount        = Convert.ToDecimal(r.amount),
                    cInvoiced     = (r.cInvoiced ?? "N").ToString(),
                    cInvNo        = (r.cInvNo ?? "").ToString().Trim(),
                    cInvDate      = r.cInvDate,
                    cInvExcl      = Convert.ToDecimal(r.cInvExcl),
                    subCode       = (r.subCode ?? "").ToString().Trim(),
                    driver        = (r.driver ?? "").ToString().Trim(),
                    pastelRef     = (r.pastelRef ?? "").ToString().Trim(),
                    stSubOrderNo  = (r.stSubOrderNo ?? "").ToString().Trim(),
                    washTypes     = wtypes,
                    trailers      = dtrailers
                };
            }).ToList();

        // recordCount equals the number of mapped orders, so it never exceeds the 500-row cap.
        return Ok(new { success = true, subCode = supplierCode, recordCount = mapped.Count, orders = mapped });
    }
}
