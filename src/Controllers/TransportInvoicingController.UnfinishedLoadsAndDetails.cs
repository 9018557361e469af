/*
 * Serves two read-only endpoints over the load consignment data: a filtered, paged list of loads
 * whose customer or supplier invoicing is unfinished, and the full record of one load. The list
 * endpoint turns its query options into a shared set of SQL conditions and Dapper parameters. It
 * uses them for a total count and then for one page of rows. Summary counters are run separately
 * over all non-cancelled loads, and each row's VAT and total are then worked out in C#. The
 * details endpoint reads the load with its lookups, its multi-item rows and its scanned documents.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
        /// <summary>
        /// Builds one WHERE clause from the query options and reuses it for the row count and the
        /// page query, so totalCount always describes the same rows being paged; the counters are
        /// the one result that ignores these options.
        /// </summary>
        [HttpGet("unfinished-loads")]
        public async Task<IActionResult> GetUnfinishedInvoicing(
            [FromQuery] string fleetType = "ALL", // ALL, OWN, SUB
            [FromQuery] string filter = "ALL", // ALL, CUSTOMER_PENDING, SUPPLIER_PENDING, BOTH_PENDING
            [FromQuery] string? scope = null, // own, sub, cust_pending, supp_pending, both_pending
            [FromQuery] string? debCode = null,
            [FromQuery] string? subCode = null,
            [FromQuery] DateTime? dateFrom = null,
            [FromQuery] DateTime? dateTo = null,
            [FromQuery] string? search = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50)
        {
            // Any exception from the connection or the queries is turned into a 500 response
            // carrying the exception message, instead of propagating.
            try
            {
                // The connection is disposed when the method returns, after all three queries and
                // the VAT lookup have run on it.
                using var conn = _dbConnectionFactory.CreateConnection();

                var whereConditions = new List<string>();
                // Cancelled loads are always excluded, and this first condition means the joined
                // WHERE clause is never empty.
                whereConditions.Add("(l.CANCEL = 'N' OR l.CANCEL IS NULL)");
                // The same parameter bag is passed to the count query and the items query; Limit
                // and Offset are only added after the count has run.
                var parameters = new DynamicParameters();

                // A null option becomes ALL. Any value that matches none of the branches below
                // adds no fleet condition, or for the filter falls through to the "pending at
                // least one party" branch.
                string dbFleetType = (fleetType ?? "ALL").Trim().ToUpperInvariant();
                string dbFilter = (filter ?? "ALL").Trim().ToUpperInvariant();

                // When scope is given, it overrides fleetType and filter. For example,
                // scope=supp_pending forces SUB and SUPPLIER_PENDING whatever fleetType was sent,
                // while cust_pending keeps the caller's fleetType. A scope value not listed leaves
                // both unchanged.
                if (!string.IsNullOrWhiteSpace(scope))
                {
                    string s = scope.Trim().ToLowerInvariant();
                    if (s == "own")
                    {
                        dbFleetType = "OWN";
                        dbFilter = "ALL";
                    }
                    else if (s == "sub")
                    {
                        dbFleetType = "SUB";
                        dbFilter = "ALL";
                    }
                    else if (s == "cust_pending")
                    {
                        dbFilter = "CUSTOMER_PENDING";
                    }
                    else if (s == "supp_pending")
                    {
                        dbFleetType = "SUB";
                        dbFilter = "SUPPLIER_PENDING";
                    }
                    else if (s == "both_pending")
                    {
                        dbFleetType = "SUB";
                        dbFilter = "BOTH_PENDING";
                    }
                }

                // Apply Fleet Type Filter
                if (dbFleetType == "OWN")
                {
                    // Own fleet means the load has no usable SUBCODE (null, blank, '0' or
                    // '999999') or the registered truck's CRNUMBER is '999999'. COALESCE keeps a
                    // missing truckinfo match from turning the test NULL.
                    whereConditions.Add("(l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '' OR l.SUBCODE = '0' OR l.SUBCODE = '999999' OR COALESCE(t.CRNUMBER, '') = '999999')");
                }
                else if (dbFleetType == "SUB")
                {
                    // This is the exact negation of the own-fleet test: once SUBCODE is known to
                    // be non-null, every comparison is definite. So each load matches exactly one
                    // of the two conditions.
                    whereConditions.Add("(l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999')");
                }

                // Apply Status Filter
                if (dbFilter == "CUSTOMER_PENDING")
                {
                    // With CINVOICED NULL, the != comparison yields NULL and would drop the row,
                    // so NULL is matched explicitly and treated as not invoiced.
                    whereConditions.Add("(l.CINVOICED != 'Y' OR l.CINVOICED IS NULL)");
                }
                else if (dbFilter == "SUPPLIER_PENDING")
                {
                    // The subcontractor test is repeated here so the filter holds even when
                    // fleetType is ALL. Combined with OWN, the two conditions contradict and no
                    // rows match.
                    whereConditions.Add("(l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999')");
                    whereConditions.Add("(l.SINVOICED != 'Y' OR l.SINVOICED IS NULL)");
                }
                else if (dbFilter == "BOTH_PENDING")
                {
                    // Requires a subcontracted load that neither the customer nor the supplier has
                    // been invoiced for.
                    whereConditions.Add("(l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999')");
                    whereConditions.Add("(l.CINVOICED != 'Y' OR l.CINVOICED IS NULL)");
                    whereConditions.Add("(l.SINVOICED != 'Y' OR l.SINVOICED IS NULL)");
                }
                else
                {
                    // ALL outstanding (pending at least one party)
                    whereConditions.Add("(((l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '' OR l.SUBCODE = '0' OR l.SUBCODE = '999999' OR COALESCE(t.CRNUMBER, '') = '999999') AND (l.CINVOICED != 'Y' OR l.CINVOICED IS NULL)) OR ((l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999') AND ((l.CINVOICED != 'Y' OR l.CINVOICED IS NULL) OR (l.SINVOICED != 'Y' OR l.SINVOICED IS NULL))))");
                }

                // Apply Client Filter
                if (!string.IsNullOrWhiteSpace(debCode) && debCode != "all")
                {
                    // Matching is exact on the trimmed code. Only the lower-case literal "all" is
                    // treated as no filter, so "ALL" is searched as a code.
                    whereConditions.Add("l.DEBCODE = @DebCode");
                    parameters.Add("DebCode", debCode.Trim());
                }

                // Apply Subcontractor Filter
                if (!string.IsNullOrWhiteSpace(subCode) && subCode != "all")
                {
                    // Like the client filter, this compares the raw SUBCODE, so it narrows the
                    // rows further on top of any fleet condition.
                    whereConditions.Add("l.SUBCODE = @SubCode");
                    parameters.Add("SubCode", subCode.Trim());
                }

                // Date Filters
                if (dateFrom.HasValue)
                {
                    // The load date falls back to ALLOCATEDDATE when LOADEDDATE is null. Any time
                    // part of dateFrom is dropped, so the bound starts at midnight.
                    whereConditions.Add("COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE) >= @DateFrom");
                    parameters.Add("DateFrom", dateFrom.Value.Date);
                }
                if (dateTo.HasValue)
                {
                    // The bound is the start of the day after dateTo, so loads at any time of
                    // day on the dateTo day are included.
                    whereConditions.Add("COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE) < @DateTo");
                    parameters.Add("DateTo", dateTo.Value.Date.AddDays(1));
                }

                // Text search filter
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The search spans columns from the clients (c) and subgeneralinfo (s) joins,
                    // so every query that appends whereClause must keep those aliases joined.
                    whereConditions.Add(@"(
                        l.LOADCONNO LIKE @Search 
                        OR l.REGNO LIKE @Search 
                        OR l.FLEETNO LIKE @Search 
                        OR l.DOCKETNO LIKE @Search 
                        OR c.DEB_NAME LIKE @Search 
                        OR s.CRNAME LIKE @Search
                    )");
                    // The trimmed text is wrapped in % on both sides, so it matches anywhere
                    // within each column.
                    parameters.Add("Search", $"%{search.Trim()}%");
                }

                // Every condition is ANDed. The search block is the only multi-column OR, and it
                // is wrapped in its own parentheses.
                string whereClause = "WHERE " + string.Join(" AND ", whereConditions);

                // 1. Calculate counters summary across combinations
                string countersQuery = @"
                    SELECT 
                        COUNT(CASE WHEN (l.CINVOICED != 'Y' OR l.CINVOICED IS NULL) AND (l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '' OR l.SUBCODE = '0' OR l.SUBCODE = '999999' OR COALESCE(t.CRNUMBER, '') = '999999') THEN 1 END) AS OwnFleetUnfinished,
                        COUNT(CASE WHEN (l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999') AND ((l.CINVOICED != 'Y' OR l.CINVOICED IS NULL) OR (l.SINVOICED != 'Y' OR l.SINVOICED IS NULL)) THEN 1 END) AS SubUnfinished,
                        COUNT(CASE WHEN (l.CINVOICED != 'Y' OR l.CINVOICED IS NULL) THEN 1 END) AS CustomerPendingTotal,
                        COUNT(CASE WHEN (l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999') AND (l.SINVOICED != 'Y' OR l.SINVOICED IS NULL) THEN 1 END) AS SupplierPendingTotal,
                        COUNT(CASE WHEN (l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999') AND (l.CINVOICED != 'Y' OR l.CINVOICED IS NULL) AND (l.SINVOICED != 'Y' OR l.SINVOICED IS NULL) THEN 1 END) AS BothPendingTotal
                    FROM loadcons l
                    LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                    WHERE (l.CANCEL = 'N' OR l.CANCEL IS NULL);";

                // Runs without whereClause or parameters, so the five counters always cover every
                // non-cancelled load, whatever the filters, dates or search. As an aggregate with
                // no GROUP BY, it returns exactly one row.
                var counters = await conn.QueryFirstOrDefaultAsync(countersQuery);

                // 2. Calculate total count
                string countQuery = $@"
                    SELECT COUNT(*) 
                    FROM loadcons l 
                    LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                    LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE 
                    LEFT JOIN subgeneralinfo s ON (l.SUBCODE = s.CRNUMBER AND s.CRNUMBER != '999999')
                    {whereClause};";

                // Counts with the same joins the filters rely on. The join to subgeneralinfo skips
                // '999999', so it cannot duplicate rows for that code.
                int totalCount = await conn.ExecuteScalarAsync<int>(countQuery, parameters);

                // 3. Fetch paginated items
                int offset = (page - 1) * pageSize;
                // Offset is (page - 1) * pageSize. For example, page=3 with pageSize=50 gives
                // offset 100, returning the 101st to 150th rows in the ordering below.
                parameters.Add("Limit", pageSize);
                parameters.Add("Offset", offset);

                // The interpolated braces insert only the fixed subcontractor test and
                // whereClause; caller values reach SQL only through the @ parameters.
                // EffectiveTons uses OFFMASS unless INVOFFLOADING is set to something other than
                // 'Y' (NULL counts as 'Y'). Subtotal prefers a positive stored CINVSUBT, otherwise
                // tons times rate; e.g. OFFMASS 30 and rate 100 give 3000. VatPerc is 0 when the
                // contract's INVVAT, or the load's if the contract's is blank, is 'Y'; otherwise
                // it is 15.00.
                string itemsQuery = $@"
                    SELECT 
                        l.LOADCONNO AS LoadconNo,
                        COALESCE(l.DEBCODE, '') AS DebCode,
                        COALESCE(c.DEB_NAME, l.DEBCODE) AS ClientName,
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
                        COALESCE(l.SUBCODE, '') AS SubCode,
                        CASE 
                            WHEN {"(l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999')"} THEN COALESCE(s.CRNAME, l.SUBCODE) 
                            ELSE '' 
                        END AS SubName,
                        CASE 
                            WHEN {"(l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999')"} THEN 1 
                            ELSE 0 
                        END AS IsSubcontractor,
                        CASE WHEN l.CINVOICED = 'Y' THEN 1 ELSE 0 END AS CustomerInvoiced,
                        COALESCE(l.CINVOICENO, '') AS CustomerInvoiceNo,
                        l.CINVOICEDDATE AS CustomerInvoiceDate,
                        CASE 
                            WHEN {"(l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999')"} AND l.SINVOICED = 'Y' THEN 1 
                            ELSE 0 
                        END AS SupplierInvoiced,
                        CASE 
                            WHEN {"(l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999')"} THEN COALESCE(l.SINVOICENO, '') 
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

                // Dapper maps each column to the UninvoicedLoadDto member of the same name as its
                // alias, so renaming an alias breaks that mapping.
                var items = (await conn.QueryAsync<UninvoicedLoadDto>(itemsQuery, parameters)).ToList();

                // The rate is fetched once, for today's date, and applied to every row, whatever
                // the load's own date.
                decimal activeVatRate = await GetEffectiveVatRateAsync(conn, DateTime.Today, "N", null);

                foreach (var item in items)
                {
                    // Only rows flagged as VAT-bearing by the query (15.00) take the current rate;
                    // zero-rated rows keep 0 and get no VAT.
                    if (item.VatPerc > 0)
                    {
                        item.VatPerc = activeVatRate;
                    }
                    // For example, Subtotal 3000 at 15% gives Vat 450.00 and Total 3450.00.
                    // Math.Round defaults to banker's rounding, so an exact half cent rounds to
                    // the even cent.
                    item.Vat = Math.Round(item.Subtotal * (item.VatPerc / 100m), 2);
                    item.Total = item.Subtotal + item.Vat;
                }

                // The response bundles the page with totalCount for paging and the unfiltered
                // counters, echoing page and pageSize back unchanged.
                return Ok(new
                {
                    items,
                    totalCount,
                    counters,
                    page,
                    pageSize
                });
            }
            catch (Exception ex)
            {
                // Both the fixed message and the raw exception text are returned to the client.
                return StatusCode(500, new { message = "Failed to load unfinished invoicing loads", error = ex.Message });
            }
        }

        /// <summary>
        /// Returns one load by number, with its multi-item rows and scan documents, or 404 when the
        /// number does not exist.
        /// </summary>
        [HttpGet("load-details/{loadconNo}")]
        public async Task<IActionResult> GetLoadDetails(int loadconNo)
        {
            try
            {
                // One connection serves all three queries and is disposed on return.
                using var conn = _dbConnectionFactory.CreateConnection();

                // Each location name prefers the load's own id and falls back to the contract's.
                // Country defaults to 'SOUTH AFRICA' when neither resolves, and the other names
                // default to ''. CompanyVat comes from whatever single row companyinfo returns
                // first. Unlike the list query, SubcontractorName has no fallback to SUBCODE, so
                // it is NULL when a subcontracted load has no matching subgeneralinfo row.
                var load = await conn.QueryFirstOrDefaultAsync(@"
                    SELECT 
                        l.*,
                        COALESCE(c.MULTILOADINV, 'N') AS ClientMultiLoadInv,
                        COALESCE(c.MULTICONTRACT, 'N') AS ClientMultiContract,
                        COALESCE(ct.MULTILOADINV, 'N') AS ContractMultiLoadInv,
                        COALESCE(ct.POSTLISTEDML, 'N') AS ContractPostListedMl,
                        COALESCE(ct.LINKZEROML, 'N') AS ContractLinkZeroMl,
                        c.DEB_NAME AS ClientName,
                        COALESCE(c.CLIENTLINKED, 'N') AS ClientLinked,
                        COALESCE(c.senddocauto, 'N') AS SendDocAuto,
                        ci.DEB_VAT_NO AS ClientVatNo,
                        ci.DEB_POSTAL_NO1 AS ClientAddress1,
                        ci.DEB_POSTAL_NO2 AS ClientAddress2,
                        ct.CONTRACTNAME AS ContractName,
                        COALESCE(NULLIF(TRIM(ct.INVVAT), ''), 'N') AS ContractInvVat,
                        COALESCE((SELECT TRIM(COMPANYVAT) FROM companyinfo LIMIT 1), '') AS CompanyVat,
                        COALESCE(ct.INVOICETYPE, 'TONS') AS InvoiceType,
                        COALESCE(cm.NAME, '') AS CommodityName,
                        CASE 
                            WHEN l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999' 
                            THEN s.CRNAME 
                            ELSE '' 
                        END AS SubcontractorName,
                        CASE 
                            WHEN l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '' AND l.SUBCODE != '0' AND l.SUBCODE != '999999' AND COALESCE(t.CRNUMBER, '') != '999999' 
                            THEN 1 
                            ELSE 0 
                        END AS IsSubcontractor,
                        COALESCE(lct.NAME, ctlct.NAME, 'SOUTH AFRICA') AS LoadCountryName,
                        COALESCE(lp.NAME, ctlp.NAME, '') AS LoadProvinceName,
                        COALESCE(lci.NAME, ctlci.NAME, '') AS LoadCityName,
                        COALESCE(li.NAME, ctli.NAME, '') AS LoadingName,
                        COALESCE(oct.NAME, ctoct.NAME, 'SOUTH AFRICA') AS OffloadCountryName,
                        COALESCE(op.NAME, ctop.NAME, '') AS OffloadProvinceName,
                        COALESCE(oci.NAME, ctoci.NAME, '') AS OffloadCityName,
                        COALESCE(oli.NAME, ctoli.NAME, '') AS OffloadingName
                    FROM loadcons l
                    LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                    LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                    LEFT JOIN clients_info ci ON l.DEBCODE = ci.DEB_CODE
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                    LEFT JOIN subgeneralinfo s ON (l.SUBCODE = s.CRNUMBER AND s.CRNUMBER != '999999')
                    LEFT JOIN country lct ON l.LOADCOUNTRYNO = lct.NO
                    LEFT JOIN province lp ON l.LOADPROVINCENO = lp.NO
                    LEFT JOIN city lci ON l.LOADCITYNO = lci.NO
                    LEFT JOIN loadinginfo li ON l.LOADINGNO = li.LOADINGNO
                    LEFT JOIN country oct ON l.OFFLOADCOUNTRYNO = oct.NO
                    LEFT JOIN province op ON l.OFFLOADPROVINCENO = op.NO
                    LEFT JOIN city oci ON l.OFFLOADCITYNO = oci.NO
                    LEFT JOIN loadinginfo oli ON l.OFFLOADINGNO = oli.LOADINGNO
                    LEFT JOIN country ctlct ON ct.LOADCOUNTRYNO = ctlct.NO
                    LEFT JOIN province ctlp ON ct.LOADPROVINCENO = ctlp.NO
                    LEFT JOIN city ctlci ON ct.LOADCITYNO = ctlci.NO
                    LEFT JOIN loadinginfo ctli ON ct.LOADINGNO = ctli.LOADINGNO
                    LEFT JOIN country ctoct ON ct.OFFLOADCOUNTRYNO = ctoct.NO
                    LEFT JOIN province ctop ON ct.OFFLOADPROVINCENO = ctop.NO
                    LEFT JOIN city ctoci ON ct.OFFLOADCITYNO = ctoci.NO
                    LEFT JOIN loadinginfo ctoli ON ct.OFFLOADINGNO = ctoli.LOADINGNO
                    WHERE l.LOADCONNO = @LoadconNo
                    LIMIT 1;", new { LoadconNo = loadconNo });

                // QueryFirstOrDefaultAsync yields null when no load has this number.
                if (load == null)
                {
                    return NotFound(new { message = $"Load #{loadconNo} not found." });
                }

                // Returns an empty list when the load has no multi-item rows; the rows come back
                // in AUTONO order.
                var multiItems = (await conn.QueryAsync(@"SELECT * FROM loadconsmultiitemclient WHERE LOADCONNO = @LoadconNo ORDER BY AUTONO ASC;", new { LoadconNo = loadconNo })).ToList();

                List<dynamic> scanDocs = new List<dynamic>();
                // A failure here leaves scanDocs as the empty list created above. The load and
                // multiItems are still returned with a 200 status, so a client cannot tell a
                // failed read from a load with no documents.
                try
                {
                    scanDocs = (await conn.QueryAsync(@"
                        SELECT AUTONO, SCANTYPE, LOADCONNO, FILEDISPLAYNAME, FILETYPE, DATECAPTURED, archived
                        FROM scancsloads
                        WHERE LOADCONNO = @LoadconNo", new { LoadconNo = loadconNo })).ToList();
                }
                catch
                {
                    // Fail silently if scancsloads doesn't exist or columns mismatch
                }

                // The load row and the multi-item rows are dynamic, so their property names follow
                // the table columns and aliases exactly.
                return Ok(new
                {
                    load,
                    multiItems,
                    scanDocs
                });
            }
            catch (Exception ex)
            {
                // Failures in the load or multi-item queries land here; the scan document query
                // never reaches this handler.
                return StatusCode(500, new { message = "Failed to load details for load", error = ex.Message });
            }
        }
    }
}
