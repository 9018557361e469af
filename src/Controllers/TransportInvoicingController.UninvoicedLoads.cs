/*
 * Returns one page of loads that are not customer-invoiced and not cancelled, filtered by
 * query-string options, along with totals over the whole filtered set. Each filter adds a SQL
 * condition string and, when it needs a value, a named parameter to one shared DynamicParameters
 * object. The joined conditions form a single WHERE clause used first by a totals query and then
 * by a paged detail query, which runs after Limit and Offset are added to the same parameters. VAT
 * is then applied to each returned row in memory using GetEffectiveVatRateAsync, and any exception
 * becomes a 500 response.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
    // ===================================================================
        // GET: api/TransportInvoicing/uninvoiced-loads
        // Detailed Customer & Supplier Invoice Monitoring
        // ===================================================================
        [HttpGet("uninvoiced-loads")]
        public async Task<IActionResult> GetUninvoicedLoads(
            [FromQuery] string? debCode, 
            [FromQuery] int? contractNo, 
            [FromQuery] DateTime? dateFrom, 
            [FromQuery] DateTime? dateTo, 
            [FromQuery] string? search,
            [FromQuery] string? consolidationType,
            [FromQuery] string? mlReady,
            [FromQuery] string? postListedMl,
            [FromQuery] string? clientMultiContract,
            [FromQuery] int page = 1, 
            [FromQuery] int pageSize = 50)
        {
            // Any failure here, including opening the connection, either query or the VAT lookup,
            // lands in the catch below and produces a 500 response instead of an unhandled error.
            try
            {
                // The using declaration disposes the connection when the method exits, and both
                // queries and the VAT lookup share it.
                using var conn = _dbConnectionFactory.CreateConnection();

                // Build dynamic filtering
                var conditions = new List<string>
                {
                    "(l.CINVOICED != 'Y' OR l.CINVOICED IS NULL)",
                    "(l.CANCEL = 'N' OR l.CANCEL IS NULL)"
                };
                // Each @Name placeholder added to the conditions below must have a matching
                // parameter added here, because both queries run with this one object.
                var parameters = new DynamicParameters();

                // The literal "all" means no client filter. Otherwise the code is trimmed before
                // binding, so " ABC " matches "ABC".
                if (!string.IsNullOrWhiteSpace(debCode) && debCode != "all")
                {
                    conditions.Add("l.DEBCODE = @DebCode");
                    parameters.Add("DebCode", debCode.Trim());
                }

                // A zero or negative contract number is treated the same as no filter.
                if (contractNo.HasValue && contractNo.Value > 0)
                {
                    conditions.Add("l.CONTRACTNO = @ContractNo");
                    parameters.Add("ContractNo", contractNo.Value);
                }

                // The time part is dropped, and the loaded date is used, falling back to the
                // allocated date when it is null. Rows where both are null never pass a date
                // bound, because a comparison with NULL is not true.
                if (dateFrom.HasValue)
                {
                    conditions.Add("COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE) >= @DateFrom");
                    parameters.Add("DateFrom", dateFrom.Value.Date);
                }

                if (dateTo.HasValue)
                {
                    conditions.Add("COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE) < @DateTo");
                    // Only the date part is kept, and the bound is the start of the following day,
                    // so loads at any time of day on the end date are included.
                    parameters.Add("DateTo", dateTo.Value.Date.AddDays(1));
                }

                // The term is matched as a substring of any of eight columns, two of which come
                // from the client and contract joins.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    conditions.Add(@"(
                        l.LOADCONNO LIKE @Search 
                        OR l.REGNO LIKE @Search 
                        OR l.FLEETNO LIKE @Search 
                        OR l.DOCKETNO LIKE @Search 
                        OR l.LOADWAYBILL LIKE @Search 
                        OR l.OFFLOADWAYBILL LIKE @Search 
                        OR c.DEB_NAME LIKE @Search 
                        OR ct.CONTRACTNAME LIKE @Search
                    )");
                    // The input is wrapped in % but otherwise bound as typed, so a % or _ entered
                    // by the user keeps its LIKE meaning.
                    parameters.Add("Search", "%" + search.Trim() + "%");
                }

                // API filtering based on Consolidation Type (direct SQL)
                if (!string.IsNullOrWhiteSpace(consolidationType))
                {
                    // Whenever consolidationType is given, the mlReady, postListedMl and
                    // clientMultiContract filters in the else branch are ignored. An unrecognised
                    // value adds no conditions and still skips them.
                    var ct = consolidationType.Trim().ToLowerInvariant();
                    if (ct == "multiload")
                    {
                        // Multiload requires an ML-ready load on a post-listed contract. Null
                        // flags count as 'N', so they never match.
                        conditions.Add("COALESCE(l.MLREADY, 'N') = 'Y'");
                        conditions.Add("COALESCE(ct.POSTLISTEDML, 'N') = 'Y'");
                    }
                    else if (ct == "multicontract")
                    {
                        // Multicontract requires an ML-ready load whose client has the
                        // multi-contract flag set.
                        conditions.Add("COALESCE(l.MLREADY, 'N') = 'Y'");
                        conditions.Add("COALESCE(c.MULTICONTRACT, 'N') = 'Y'");
                    }
                }
                else
                {
                    // Fallback if none selected
                    if (!string.IsNullOrWhiteSpace(mlReady))
                    {
                        // Values are upper-cased, so "y" matches 'Y'. Because null columns are
                        // read as 'N', passing N also selects rows where the flag is null.
                        conditions.Add("COALESCE(l.MLREADY, 'N') = @MlReady");
                        parameters.Add("MlReady", mlReady.Trim().ToUpperInvariant());
                    }
                    if (!string.IsNullOrWhiteSpace(postListedMl))
                    {
                        conditions.Add("COALESCE(ct.POSTLISTEDML, 'N') = @PostListedMl");
                        parameters.Add("PostListedMl", postListedMl.Trim().ToUpperInvariant());
                    }
                    if (!string.IsNullOrWhiteSpace(clientMultiContract))
                    {
                        conditions.Add("COALESCE(c.MULTICONTRACT, 'N') = @ClientMultiContract");
                        parameters.Add("ClientMultiContract", clientMultiContract.Trim().ToUpperInvariant());
                    }
                }

                // The list always starts with two entries, so the WHERE clause is never empty.
                // Conditions may only use the aliases l, c and ct, because the totals query joins
                // only those tables.
                var whereClause = "WHERE " + string.Join(" AND ", conditions);

                // 1) Calculate aggregate stats for the filtered query
                var statsSql = $@"
                    SELECT 
                        COUNT(*) AS TotalCount,
                        COALESCE(SUM(CASE WHEN COALESCE(l.INVOFFLOADING, 'Y') = 'Y' THEN l.OFFMASS ELSE l.LOADMASS END), 0) AS TotalTons,
                        COALESCE(SUM(
                            CASE 
                                WHEN l.CINVSUBT > 0 THEN l.CINVSUBT 
                                ELSE (CASE WHEN COALESCE(l.INVOFFLOADING, 'Y') = 'Y' THEN l.OFFMASS ELSE l.LOADMASS END) * COALESCE(l.CINVRATE, 0) 
                            END
                        ), 0) AS TotalSubtotal
                    FROM loadcons l
                    LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    {whereClause};";

                // This query returns a single row covering every filtered row, not just the
                // current page. Tons are the offloaded mass unless INVOFFLOADING is set and not
                // 'Y', in which case the loaded mass is used. The subtotal is the stored CINVSUBT
                // when it is positive, otherwise tons times rate; for example, 30 tons at a rate
                // of 100 gives 3000.
                var stats = await conn.QueryFirstOrDefaultAsync<dynamic>(statsSql, parameters);

                // 2) Paginate query
                var offset = (page - 1) * pageSize;
                // The offset is (page - 1) * pageSize. For example, page 3 with pageSize 50 gives
                // offset 100, which skips the first two pages.
                parameters.Add("Limit", pageSize);
                parameters.Add("Offset", offset);

                // Sorting by load number after the date keeps the row order fixed among loads with
                // the same date, so pages do not overlap. VatPerc is 0 when the contract's INVVAT,
                // or else the load's INVVAT, is 'Y' after trimming, and 15 otherwise. SubName,
                // IsSubcontractor, SupplierInvoiced and SupplierInvoiceNo all repeat the same
                // subcontractor test, so a change to it must be made in all four places.
                var sql = $@"
                    SELECT 
                        l.LOADCONNO AS LoadconNo,
                        COALESCE(l.MLREADY, 'N') AS MlReady,
                        COALESCE(c.MULTILOADINV, 'N') AS ClientMultiLoadInv,
                        COALESCE(c.MULTICONTRACT, 'N') AS ClientMultiContract,
                        COALESCE(ct.MULTILOADINV, 'N') AS ContractMultiLoadInv,
                        COALESCE(ct.POSTLISTEDML, 'N') AS ContractPostListedMl,
                        COALESCE(ct.LINKZEROML, 'N') AS ContractLinkZeroMl,
                        COALESCE(l.DEBCODE, '') AS DebCode,
                        COALESCE(c.DEB_NAME, l.DEBCODE) AS ClientName,
                        COALESCE(c.CLIENTLINKED, 'N') AS ClientLinked,
                        COALESCE(c.senddocauto, 'N') AS SendDocAuto,
                        COALESCE(l.CORDERNO, '') AS CorderNo,
                        COALESCE(l.CONTRACTNO, 0) AS ContractNo,
                        COALESCE(ct.CONTRACTNAME, '') AS ContractName,
                        l.LOADEDDATE AS LoadedDate,
                        l.OFFLOADEDDATE AS OffloadedDate,
                        COALESCE(l.REGNO, '') AS RegNo,
                        COALESCE(l.FLEETNO, '') AS FleetNo,
                        COALESCE(l.DRIVER, '') AS Driver,
                        COALESCE(cm.NAME, '') AS CommodityName,
                        COALESCE(l.LOADMASS, 0) AS LoadMass,
                        COALESCE(l.OFFMASS, 0) AS OffMass,
                        COALESCE(l.INVLOADING, 'N') AS InvLoading,
                        COALESCE(l.INVOFFLOADING, 'Y') AS InvOffloading,
                        CASE WHEN COALESCE(l.INVOFFLOADING, 'Y') = 'Y' THEN COALESCE(l.OFFMASS, 0) ELSE COALESCE(l.LOADMASS, 0) END AS EffectiveTons,
                        COALESCE(l.CINVRATE, 0) AS Rate,
                        CASE 
                            WHEN l.CINVSUBT > 0 THEN l.CINVSUBT 
                            ELSE (CASE WHEN COALESCE(l.INVOFFLOADING, 'Y') = 'Y' THEN COALESCE(l.OFFMASS, 0) ELSE COALESCE(l.LOADMASS, 0) END) * COALESCE(l.CINVRATE, 0) 
                        END AS Subtotal,
                        CASE WHEN COALESCE(NULLIF(TRIM(ct.INVVAT), ''), NULLIF(TRIM(l.INVVAT), ''), 'N') = 'Y' THEN 0.00 ELSE 15.00 END AS VatPerc,
                        COALESCE(l.DOCKETNO, '') AS DocketNo,
                        COALESCE(l.LOADWAYBILL, '') AS LoadWaybill,
                        COALESCE(l.OFFLOADWAYBILL, '') AS OffloadWaybill,
                        COALESCE(l.SUBCODE, '') AS SubCode,
                        CASE 
                            WHEN l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999' 
                            THEN COALESCE(s.CRNAME, l.SUBCODE) 
                            ELSE '' 
                        END AS SubName,
                        CASE 
                            WHEN l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999' 
                            THEN 1 
                            ELSE 0 
                        END AS IsSubcontractor,
                        CASE 
                            WHEN l.OFFLOADED = 'Y' THEN 'Offloaded'
                            WHEN l.LOADED = 'Y' THEN 'Loaded'
                            ELSE 'Allocated'
                        END AS Status,
                        CASE WHEN l.CINVOICED = 'Y' THEN 1 ELSE 0 END AS CustomerInvoiced,
                        COALESCE(l.CINVOICENO, '') AS CustomerInvoiceNo,
                        l.CINVOICEDDATE AS CustomerInvoiceDate,
                        CASE 
                            WHEN (l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999') AND l.SINVOICED = 'Y' 
                            THEN 1 
                            ELSE 0 
                        END AS SupplierInvoiced,
                        CASE 
                            WHEN (l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999') 
                            THEN COALESCE(l.SINVOICENO, '') 
                            ELSE '' 
                        END AS SupplierInvoiceNo,
                        l.SINVOICEDDATE AS SupplierInvoiceDate,
                        COALESCE(l.SINVRATE, 0) AS SupplierRate,
                        COALESCE(l.SINVTONS, 0) AS SupplierTons,
                        COALESCE(l.SINVTOTAL, 0) AS SupplierTotal
                    FROM loadcons l
                    LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                    LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                    LEFT JOIN subgeneralinfo s ON (l.SUBCODE = s.CRNUMBER AND s.CRNUMBER != '999999')
                    {whereClause}
                    ORDER BY COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE) DESC, l.LOADCONNO DESC
                    LIMIT @Limit OFFSET @Offset;";

                // Dapper maps each column onto the UninvoicedLoadDto property that matches its
                // alias.
                var items = (await conn.QueryAsync<UninvoicedLoadDto>(sql, parameters)).ToList();

                // Apply the currently effective VAT rate to VAT-bearing loads
                var vatRate = await GetEffectiveVatRateAsync(conn, DateTime.Today, "N", null);
                // The VAT rate is looked up once for today and applied to every row on the page.
                foreach (var item in items)
                {
                    // Only rows that the query marked as VAT-bearing (nonzero) receive the
                    // looked-up rate. Rows marked 0 stay at 0.
                    if (item.VatPerc > 0)
                    {
                        item.VatPerc = vatRate;
                    }
                    // For example, a subtotal of 3000 at 15 percent gives a VAT of 450.00 and a
                    // total of 3450.00. Math.Round on a decimal uses banker's rounding at exact
                    // midpoints.
                    item.Vat = Math.Round(item.Subtotal * (item.VatPerc / 100m), 2);
                    item.Total = item.Subtotal + item.Vat;
                }

                // If the totals query returns no row, every total falls back to 0. The Convert
                // calls turn the dynamic column values into int and decimal for the response, and
                // page and pageSize are returned as they were received.
                return Ok(new { items, totalCount = Convert.ToInt32(stats?.TotalCount ?? 0), totalTons = Convert.ToDecimal(stats?.TotalTons ?? 0), totalSubtotal = Convert.ToDecimal(stats?.TotalSubtotal ?? 0), page, pageSize });
            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller in the details field.
                return StatusCode(500, new { error = "Failed to load uninvoiced loads", details = ex.Message });
            }
        }
    }
}
