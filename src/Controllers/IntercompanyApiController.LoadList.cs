/*
 * Serves a GET endpoint that returns up to 500 non-cancelled loads for the partner behind the
 * request token, within a date window. The handler first authenticates the token, then resolves a
 * carrier code from it over one database connection, then runs a detailed SQL query. If that query
 * throws, a reduced query runs instead over the same connection, with the same filter, order and
 * limit. Rows from either query are mapped to camel-cased objects with defaults for null columns,
 * and rows without a positive load number are dropped before the result is wrapped with a success
 * flag, the resolved code and a count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        /// <summary>
        /// Both query-string dates are optional; missing ones fall back to a window ending today,
        /// as worked out below.
        /// </summary>
        [HttpGet("loads/orders")]
        public async Task<IActionResult> GetLoads([FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate)
        {
            // The token is checked for the "loads" scope before anything else happens. The third
            // tuple element is the raw code tied to the token, which is resolved again further
            // down.
            var (isValid, errorMessage, subCode) = await AuthenticateTokenAsync("loads");
            // On failure the handler returns 401 with the message from the check. No connection is
            // opened on this path.
            if (!isValid)
                return Unauthorized(new { success = false, message = errorMessage });

            // One connection serves the code lookup and whichever query runs. The using
            // declaration disposes it when the method returns, on every path.
            using var cn = _dbConnectionFactory.CreateConnection();

            // Resolve the SUBCODE bound to the partner token
            string resolvedSubCode = await ResolveAuthenticatedSubCodeAsync(cn, subCode);
            // A null, empty or whitespace result stops the request with 400 before any load query
            // runs. Every later query filters on this exact value, so an empty code could never
            // match a row.
            if (string.IsNullOrWhiteSpace(resolvedSubCode))
            {
                return BadRequest(new { success = false, message = "Pairing token is not linked to a valid subcontractor / carrier account (supplier_code) on the client system. Please verify the Pairing Token in Intercompany Setup." });
            }

            // A missing date, or one equal to DateTime.MinValue, defaults to 30 days before today.
            // A supplied date is cut to midnight, so 14:30 on some day becomes 00:00 of that day.
            var dateFrom = (fromDate.HasValue && fromDate.Value > DateTime.MinValue) ? fromDate.Value.Date : DateTime.Today.AddDays(-30);
            // With neither date given, the window runs from today minus 30 days through today. The
            // SQL compares DATE(...) with BETWEEN, so both end days are included. If fromDate is
            // later than toDate, BETWEEN matches nothing and the list comes back empty.
            var dateTo = (toDate.HasValue && toDate.Value > DateTime.MinValue) ? toDate.Value.Date : DateTime.Today;

            // Retrieve loadcons with matching SUBCODE and order dates within the specified bounds
            var query = @"
                    SELECT 
                        l.LOADCONNO, l.ALLOCATED, l.LOADED, l.OFFLOADED,
                        l.ALLOCATEDDATE, l.LOADEDDATE, l.OFFLOADEDDATE,
                        (CASE WHEN l.LOADEDDATE IS NOT NULL AND l.LOADEDDATE > '2000-01-01' THEN l.LOADEDDATE ELSE l.ALLOCATEDDATE END) AS EffectiveOrderDate,
                        l.REGNO, l.FLEETNO, l.DRIVER, l.driver2 AS DRIVER2, l.TRAILERA, l.TRAILERB,
                        l.LOADTARE, l.LOADGROSS, l.LOADMASS, l.OFFTARE, l.OFFGROSS, l.OFFMASS,
                        l.KILOREADING, l.KILOOFFLOAD, l.kms AS KMS,
                        l.LOADINGST, l.LOADINGET, l.OFFLOADINGST, l.OFFLOADINGET,
                        l.LOADINGST1, l.LOADINGET1, l.OFFLOADINGST1, l.OFFLOADINGET1,
                        l.LOADINGARRTIME, l.LOADINGDEPTIME, l.OFFLOADINGARRTIME, l.OFFLOADINGDEPTIME,
                        l.BOOKINGDATE, l.BOOKINGTIME, l.OFFLOADBOOKINGDATE, l.OFFLOADBOOKINGTIME,
                        l.MEMO, l.ADDINFO1, l.ADDINFO2, l.ADDINFO3, l.ADDINFO4, l.ADDINFO5, l.ADDINFO6, l.ADDINFO7,
                        l.TRIPSHEETNO, l.TRIPSHEETPOS,
                        l.CONTRACTNO, COALESCE(c.CONTRACTNAME, CONCAT('Contract #', l.CONTRACTNO)) AS ContractName,
                        COALESCE(NULLIF(l.LOADMASS, 0), NULLIF(l.OFFMASS, 0), NULLIF(l.SINVTONS, 0), NULLIF(l.CINVTONS, 0), 34.00) AS Tons,
                        COALESCE(
                            NULLIF(l.SINVRATE, 0),
                            (SELECT CASE COALESCE(sg.LOADPRICETYPE, 1)
                                        WHEN 0 THEN COALESCE(NULLIF(cpl.COSTPRICE, 0), NULLIF(cpl.SUBPRICE, 0), cpl.KMSPRICE)
                                        WHEN 2 THEN COALESCE(NULLIF(cpl.DEDPRICE, 0), NULLIF(cpl.SUBPRICE, 0), NULLIF(cpl.COSTPRICE, 0), cpl.KMSPRICE)
                                        WHEN 3 THEN COALESCE(NULLIF(cpl.SPEPRICE, 0), NULLIF(cpl.SUBPRICE, 0), NULLIF(cpl.COSTPRICE, 0), cpl.KMSPRICE)
                                        ELSE COALESCE(NULLIF(cpl.SUBPRICE, 0), NULLIF(cpl.COSTPRICE, 0), cpl.KMSPRICE)
                                    END
                             FROM contract_price_list cpl
                             WHERE cpl.CONTRACTNO = l.CONTRACTNO
                               AND COALESCE(cpl.CONFIREMED, 'Y') = 'Y'
                               AND DATE(cpl.STARTDATE) <= DATE(CASE WHEN l.LOADEDDATE IS NOT NULL AND l.LOADEDDATE > '2000-01-01' THEN l.LOADEDDATE ELSE l.ALLOCATEDDATE END)
                               AND DATE(cpl.ENDDATE) >= DATE(CASE WHEN l.LOADEDDATE IS NOT NULL AND l.LOADEDDATE > '2000-01-01' THEN l.LOADEDDATE ELSE l.ALLOCATEDDATE END)
                             ORDER BY cpl.STARTDATE DESC, cpl.AUTONO DESC LIMIT 1),
                            0
                        ) AS SinvRate,
                        l.OFFLOADWAYBILL, l.LOADWAYBILL, l.DOCKETNO, l.CORDERNO,
                        CASE 
                            WHEN l.CANCEL = 'Y' THEN 'Cancelled'
                            WHEN COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.RECEIVED, 'N') = 'Y' OR (l.OFFLOADEDDATE IS NOT NULL AND l.OFFLOADEDDATE > '2000-01-01') THEN 'Offloaded'
                            WHEN COALESCE(l.LOADED, 'N') = 'Y' OR (l.LOADEDDATE IS NOT NULL AND l.LOADEDDATE > '2000-01-01') THEN 'Loaded'
                            ELSE 'Allocated'
                        END AS Status
                    FROM loadcons l
                    LEFT JOIN contracts c ON c.CONTRACTNO = l.CONTRACTNO
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(l.SUBCODE)
                    WHERE TRIM(l.SUBCODE) = @SubCode
                      AND DATE(CASE WHEN l.LOADEDDATE IS NOT NULL AND l.LOADEDDATE > '2000-01-01' THEN l.LOADEDDATE ELSE l.ALLOCATEDDATE END) BETWEEN @FromDate AND @ToDate
                      AND COALESCE(l.CANCEL, 'N') != 'Y'
                    ORDER BY EffectiveOrderDate DESC, l.LOADCONNO DESC
                    LIMIT 500;";

            // Declared outside the try so that either query can fill it. In both queries,
            // EffectiveOrderDate is LOADEDDATE when that is after 2000-01-01 and ALLOCATEDDATE
            // otherwise. The same expression drives the date filter and the sort (newest first,
            // then highest LOADCONNO), and LIMIT 500 caps the rows.
            List<dynamic> loads;
            // Any exception from the detailed query is caught without being inspected, and the
            // reduced query runs in its place. An exception from the reduced query is not caught
            // and leaves the method.
            try
            {
                // Dapper binds SubCode, FromDate and ToDate by name to the @ placeholders, and
                // ToList loads every row at once. Tons takes the first non-zero value among
                // LOADMASS, OFFMASS, SINVTONS and CINVTONS, and falls back to 34.00; for example,
                // LOADMASS 0 with OFFMASS 32.5 gives 32.5. SinvRate uses SINVRATE when it is
                // non-zero. Otherwise it picks a price from the newest confirmed price-list row
                // covering the effective date, with ties broken by highest AUTONO; if no row
                // matches, it gives 0.
                loads = (await cn.QueryAsync(query, new { SubCode = resolvedSubCode, FromDate = dateFrom, ToDate = dateTo })).ToList();
            }
            catch (Exception)
            {
                // This query keeps the same WHERE, ORDER BY and LIMIT. It drops the subgeneralinfo
                // join and the price-list lookup, so SinvRate is only a non-zero SINVRATE or 0.
                // Driver2, kms, the loading times, the booking fields, the memo, the addinfo
                // fields and the tripsheet fields become constant blanks, NULLs, zeros or
                // '00:00:00'.
                var fallbackQuery = @"
                    SELECT 
                        l.LOADCONNO, l.ALLOCATED, l.LOADED, l.OFFLOADED,
                        l.ALLOCATEDDATE, l.LOADEDDATE, l.OFFLOADEDDATE,
                        (CASE WHEN l.LOADEDDATE IS NOT NULL AND l.LOADEDDATE > '2000-01-01' THEN l.LOADEDDATE ELSE l.ALLOCATEDDATE END) AS EffectiveOrderDate,
                        l.REGNO, l.FLEETNO, l.DRIVER, '' AS DRIVER2, l.TRAILERA, l.TRAILERB,
                        l.LOADTARE, l.LOADGROSS, l.LOADMASS, l.OFFTARE, l.OFFGROSS, l.OFFMASS,
                        l.KILOREADING, l.KILOOFFLOAD, 0 AS KMS,
                        NULL AS LOADINGST, NULL AS LOADINGET, NULL AS OFFLOADINGST, NULL AS OFFLOADINGET,
                        '00:00:00' AS LOADINGST1, '00:00:00' AS LOADINGET1, '00:00:00' AS OFFLOADINGST1, '00:00:00' AS OFFLOADINGET1,
                        NULL AS LOADINGARRTIME, NULL AS LOADINGDEPTIME, NULL AS OFFLOADINGARRTIME, NULL AS OFFLOADINGDEPTIME,
                        NULL AS BOOKINGDATE, '00:00:00' AS BOOKINGTIME, NULL AS OFFLOADBOOKINGDATE, '00:00:00' AS OFFLOADBOOKINGTIME,
                        '' AS MEMO, '' AS ADDINFO1, '' AS ADDINFO2, '' AS ADDINFO3, '' AS ADDINFO4, '' AS ADDINFO5, '' AS ADDINFO6, '' AS ADDINFO7,
                        '' AS TRIPSHEETNO, 1 AS TRIPSHEETPOS,
                        l.CONTRACTNO, COALESCE(c.CONTRACTNAME, CONCAT('Contract #', l.CONTRACTNO)) AS ContractName,
                        COALESCE(NULLIF(l.LOADMASS, 0), NULLIF(l.OFFMASS, 0), NULLIF(l.SINVTONS, 0), NULLIF(l.CINVTONS, 0), 34.00) AS Tons,
                        COALESCE(NULLIF(l.SINVRATE, 0), 0) AS SinvRate,
                        l.OFFLOADWAYBILL, l.LOADWAYBILL, l.DOCKETNO, l.CORDERNO,
                        CASE 
                            WHEN l.CANCEL = 'Y' THEN 'Cancelled'
                            WHEN COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.RECEIVED, 'N') = 'Y' OR (l.OFFLOADEDDATE IS NOT NULL AND l.OFFLOADEDDATE > '2000-01-01') THEN 'Offloaded'
                            WHEN COALESCE(l.LOADED, 'N') = 'Y' OR (l.LOADEDDATE IS NOT NULL AND l.LOADEDDATE > '2000-01-01') THEN 'Loaded'
                            ELSE 'Allocated'
                        END AS Status
                    FROM loadcons l
                    LEFT JOIN contracts c ON c.CONTRACTNO = l.CONTRACTNO
                    WHERE TRIM(l.SUBCODE) = @SubCode
                      AND DATE(CASE WHEN l.LOADEDDATE IS NOT NULL AND l.LOADEDDATE > '2000-01-01' THEN l.LOADEDDATE ELSE l.ALLOCATEDDATE END) BETWEEN @FromDate AND @ToDate
                      AND COALESCE(l.CANCEL, 'N') != 'Y'
                    ORDER BY EffectiveOrderDate DESC, l.LOADCONNO DESC
                    LIMIT 500;";

                // The parameters are the same as in the first attempt, so only the column content
                // differs, not which loads are returned.
                loads = (await cn.QueryAsync(fallbackQuery, new { SubCode = resolvedSubCode, FromDate = dateFrom, ToDate = dateTo })).ToList();
            }

            // A null text column becomes the given default ("Y" for allocated, "N" for loaded and
            // offloaded, "" for most others) and is then trimmed. Numbers and dates go through the
            // ParseApiSafe and FormatApi helpers with the defaults shown; tons defaults to 34.00,
            // matching the SQL fallback. In the detailed query, the price type picks the column
            // order: a null type counts as 1, so the order is SUBPRICE, COSTPRICE, then KMSPRICE.
            // Type 2 with DEDPRICE 0, SUBPRICE 0 and COSTPRICE 450 gives 450. Status checks
            // offloaded before loaded, so a row with both flags reports Offloaded.
            var loadsList = loads.Select(r => new
            {
                loadConNo = ParseApiSafeInt(r.LOADCONNO, 0),
                allocated = Convert.ToString(r.ALLOCATED ?? "Y")?.Trim() ?? "Y",
                loaded = Convert.ToString(r.LOADED ?? "N")?.Trim() ?? "N",
                offloaded = Convert.ToString(r.OFFLOADED ?? "N")?.Trim() ?? "N",
                allocatedDate = FormatApiValidDate(r.ALLOCATEDDATE),
                loadedDate = FormatApiValidDate(r.LOADEDDATE),
                offloadedDate = FormatApiValidDate(r.OFFLOADEDDATE),
                effectiveOrderDate = FormatApiValidDate(r.EffectiveOrderDate),
                regNo = Convert.ToString(r.REGNO ?? "")?.Trim() ?? "",
                fleetNo = Convert.ToString(r.FLEETNO ?? "")?.Trim() ?? "",
                driver = Convert.ToString(r.DRIVER ?? "")?.Trim() ?? "",
                driver2 = Convert.ToString(r.DRIVER2 ?? "")?.Trim() ?? "",
                trailerA = Convert.ToString(r.TRAILERA ?? "")?.Trim() ?? "",
                trailerB = Convert.ToString(r.TRAILERB ?? "")?.Trim() ?? "",
                loadTare = ParseApiSafeDecimal(r.LOADTARE, 0m),
                loadGross = ParseApiSafeDecimal(r.LOADGROSS, 0m),
                loadMass = ParseApiSafeDecimal(r.LOADMASS, 0m),
                offTare = ParseApiSafeDecimal(r.OFFTARE, 0m),
                offGross = ParseApiSafeDecimal(r.OFFGROSS, 0m),
                offMass = ParseApiSafeDecimal(r.OFFMASS, 0m),
                kiloReading = ParseApiSafeInt(r.KILOREADING, 0),
                kiloOffload = ParseApiSafeInt(r.KILOOFFLOAD, 0),
                kms = ParseApiSafeInt(r.KMS, 0),
                loadingST = FormatApiValidDateTime(r.LOADINGST),
                loadingET = FormatApiValidDateTime(r.LOADINGET),
                offloadingST = FormatApiValidDateTime(r.OFFLOADINGST),
                offloadingET = FormatApiValidDateTime(r.OFFLOADINGET),
                loadingST1 = FormatApiSafeTime(r.LOADINGST1),
                loadingET1 = FormatApiSafeTime(r.LOADINGET1),
                offloadingST1 = FormatApiSafeTime(r.OFFLOADINGST1),
                offloadingET1 = FormatApiSafeTime(r.OFFLOADINGET1),
                loadingArrTime = FormatApiValidDateTime(r.LOADINGARRTIME),
                loadingDepTime = FormatApiValidDateTime(r.LOADINGDEPTIME),
                offloadingArrTime = FormatApiValidDateTime(r.OFFLOADINGARRTIME),
                offloadingDepTime = FormatApiValidDateTime(r.OFFLOADINGDEPTIME),
                bookingDate = FormatApiValidDate(r.BOOKINGDATE),
                bookingTime = FormatApiSafeTime(r.BOOKINGTIME),
                offloadBookingDate = FormatApiValidDate(r.OFFLOADBOOKINGDATE),
                offloadBookingTime = FormatApiSafeTime(r.OFFLOADBOOKINGTIME),
                memo = Convert.ToString(r.MEMO ?? "")?.Trim() ?? "",
                addInfo1 = Convert.ToString(r.ADDINFO1 ?? "")?.Trim() ?? "",
                addInfo2 = Convert.ToString(r.ADDINFO2 ?? "")?.Trim() ?? "",
                addInfo3 = Convert.ToString(r.ADDINFO3 ?? "")?.Trim() ?? "",
                addInfo4 = Convert.ToString(r.ADDINFO4 ?? "")?.Trim() ?? "",
                addInfo5 = Convert.ToString(r.ADDINFO5 ?? "")?.Trim() ?? "",
                addInfo6 = Convert.ToString(r.ADDINFO6 ?? "")?.Trim() ?? "",
                addInfo7 = Convert.ToString(r.ADDINFO7 ?? "")?.Trim() ?? "",
                tripsheetNo = Convert.ToString(r.TRIPSHEETNO ?? "")?.Trim() ?? "",
                tripsheetPos = ParseApiSafeInt(r.TRIPSHEETPOS, 1),
                contractNo = ParseApiSafeInt(r.CONTRACTNO, 0),
                contractName = Convert.ToString(r.ContractName ?? "")?.Trim() ?? "",
                tons = ParseApiSafeDecimal(r.Tons, 34.00m),
                sinvRate = ParseApiSafeDecimal(r.SinvRate, 0m),
                offloadWaybill = Convert.ToString(r.OFFLOADWAYBILL ?? "")?.Trim() ?? "",
                loadWaybill = Convert.ToString(r.LOADWAYBILL ?? "")?.Trim() ?? "",
                docketNo = Convert.ToString(r.DOCKETNO ?? "")?.Trim() ?? "",
                cOrderNo = Convert.ToString(r.CORDERNO ?? "")?.Trim() ?? "",
                status = Convert.ToString(r.Status ?? "Allocated")?.Trim() ?? "Allocated"
            }).Where(o => o.loadConNo > 0).ToList();

            // The count is taken after the positive-load-number filter, so it can be lower than
            // the number of rows the SQL returned. The resolved code is echoed back, not the raw
            // one from the token.
            return Ok(new
            {
                success = true,
                subCode = resolvedSubCode,
                count = loadsList.Count,
                data = loadsList
            });
        }
    }
}
