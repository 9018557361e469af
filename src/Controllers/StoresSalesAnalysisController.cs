/*
 * Serves a read-only sales report over audit transactions of types DI, DC and DD, plus the lookup
 * lists and a per-document drill-down that support it. Each action opens its own connection from
 * the injected factory, runs Dapper queries, and shapes the results into anonymous objects or the
 * nested DTOs declared at the end of the class. The report action builds a WHERE clause from the
 * query-string filter and joins each transaction to a load, contract, commodity and client. It
 * makes credit notes negative, then totals the rows into a summary and a Store → Item →
 * Transaction tree. Each action wraps its database work in a catch-all that answers 500 with the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Routes are the base path for the report, "lookups" for filter lists and "doc-detail/{docNo}"
    /// for one document.
    /// </summary>
    [ApiController]
    [Route("api/reports/stores-sales-analysis")]
    public class StoresSalesAnalysisController : ControllerBase
    {
        /// <summary>
        /// Shared by all three actions; each call creates its own connection from it and disposes
        /// it through "using var" when the action returns.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public StoresSalesAnalysisController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Runs six independent queries one after another on a single connection and returns, in
        /// one response, everything a filter screen needs: periods, stores, commodities, clients,
        /// fleets and a date range.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();

                // 1. Available Financial Periods
                var periodSql = @"
                    SELECT DISTINCT TRANPERIOD AS Period
                    FROM audittrans
                    WHERE TRANPERIOD IS NOT NULL AND TRANPERIOD > 190000 AND TRANPERIOD < 210000
                      AND TRANTYPE IN ('DI', 'DC', 'DD')
                    ORDER BY TRANPERIOD DESC;";

                // The bounds keep only values between 190000 and 210000, the yyyymm shape that the
                // period label below splits apart.
                var periodList = (await conn.QueryAsync<int>(periodSql)).ToList();
                // The query sorts descending, so the first element is the highest period; an empty
                // list gives 0, which is the signal tested next.
                int latestPeriod = periodList.FirstOrDefault();
                // With no qualifying audit rows, the current month is substituted as
                // year*100+month and added, so the list is never empty and defaultPeriod is always
                // one of its entries.
                if (latestPeriod == 0)
                {
                    var now = DateTime.Today;
                    latestPeriod = now.Year * 100 + now.Month;
                    periodList.Add(latestPeriod);
                }

                // 2. List of Store Numbers from Commodities table (including Store 0)
                var storeSql = @"
                    SELECT DISTINCT COALESCE(STORE, 0) AS StoreNo
                    FROM commodities
                    ORDER BY StoreNo ASC;";

                var storeList = (await conn.QueryAsync<int>(storeSql)).ToList();
                // NULL stores are already coalesced to 0, but store 0 is forced in even when no
                // commodity uses it, and it goes to the front to match the ascending order.
                if (!storeList.Contains(0))
                {
                    storeList.Insert(0, 0);
                }

                var storesRaw = storeList.Select(s => new
                {
                    StoreNo = s,
                    StoreName = s == 0 ? "Store 0 (Default / General)" : $"Store {s}"
                }).ToList();

                // 3. Commodities Catalog
                var commoditiesSql = @"
                    SELECT NO AS CommodityNo, NAME AS CommodityName, 
                           COALESCE(ITEMCODE, '') AS ItemCode,
                           COALESCE(STORE, 0) AS StoreNo
                    FROM commodities
                    WHERE NAME IS NOT NULL AND TRIM(NAME) != ''
                    ORDER BY NAME ASC;";

                // Untyped Dapper rows; the SQL aliases become the JSON property names. Commodities
                // with a blank or NULL name are left out.
                var commoditiesRaw = (await conn.QueryAsync(commoditiesSql)).ToList();

                // 4. Clients List
                var clientsSql = @"
                    SELECT DISTINCT c.DEB_CODE AS DebCode, c.DEB_NAME AS DebName
                    FROM clients c
                    WHERE c.DEB_CODE IS NOT NULL AND c.DEB_CODE != ''
                    ORDER BY c.DEB_NAME ASC;";

                var clientsRaw = (await conn.QueryAsync(clientsSql)).ToList();

                // 5. Vehicles / Fleets (REGNO / FLEETNO)
                var fleetsSql = @"
                    SELECT DISTINCT REGNO AS RegNo, COALESCE(FLEETNO, '') AS FleetNo
                    FROM loadcons
                    WHERE REGNO IS NOT NULL AND TRIM(REGNO) != ''
                    ORDER BY REGNO ASC
                    LIMIT 500;";

                // DISTINCT works on the pair, so a registration with several fleet numbers appears
                // once per fleet number, and the whole list is capped at 500 rows.
                var fleetsRaw = (await conn.QueryAsync(fleetsSql)).ToList();

                // 6. Date Range defaults
                var dateRangeSql = @"
                    SELECT MIN(TRANDATE) AS MinDate, MAX(TRANDATE) AS MaxDate
                    FROM audittrans
                    WHERE TRANDATE IS NOT NULL AND TRANDATE > '2000-01-01'
                      AND TRANTYPE IN ('DI', 'DC', 'DD');";

                // A single aggregate row whose MIN and MAX are NULL when nothing matches.
                var dateRange = await conn.QueryFirstOrDefaultAsync(dateRangeSql);

                // Periods are labelled by splitting yyyymm, so 123405 becomes "1234/05 (Period
                // 123405)". Missing date bounds fall back to the first day of the current year and
                // to today.
                return Ok(new
                {
                    periods = periodList.Select(p => new { period = p, label = $"{p / 100}/{p % 100:D2} (Period {p})" }),
                    defaultPeriod = latestPeriod,
                    stores = storesRaw,
                    commodities = commoditiesRaw,
                    clients = clientsRaw,
                    fleets = fleetsRaw,
                    minDate = (DateTime?)(dateRange?.MinDate) ?? new DateTime(DateTime.Today.Year, 1, 1),
                    maxDate = (DateTime?)(dateRange?.MaxDate) ?? DateTime.Today
                });
            }
            catch (Exception ex)
            {
                // The client receives a fixed message together with the exception text.
                return StatusCode(500, new { error = "Failed to load Stores Sales Analysis lookups", details = ex.Message });
            }
        }

        /// <summary>
        /// Builds a filtered query over audittrans, maps every row, accumulates summary totals in
        /// one pass, and then regroups the same rows by store and commodity. Only fixed SQL
        /// fragments are joined into the statement; request values are passed as Dapper parameters.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetReport([FromQuery] StoreSalesAnalysisFilterRequest request)
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();

                // This base clause is always present, so a type filter added later only narrows
                // within these three types.
                var whereClauses = new List<string> { "a.TRANTYPE IN ('DI', 'DC', 'DD')" };
                var parameters = new DynamicParameters();

                string filterDesc = "";
                // A null FilterMode means period mode, and the comparison ignores case.
                string mode = request.FilterMode?.ToLowerInvariant() ?? "period";
                // Date mode needs at least one date; "date" with neither date set falls through to
                // period mode.
                if (mode == "date" && (request.DateFrom.HasValue || request.DateTo.HasValue))
                {
                    // A missing start defaults to one month before today, and a missing end
                    // defaults to today.
                    var startDate = request.DateFrom ?? DateTime.Today.AddMonths(-1);
                    var endDate = request.DateTo ?? DateTime.Today;

                    whereClauses.Add("a.TRANDATE >= @DateFrom AND a.TRANDATE <= @DateTo");
                    parameters.Add("DateFrom", startDate.Date);
                    // The end is pushed to the last tick of its day, so a DateTo of any day
                    // includes transactions timed late on that day.
                    parameters.Add("DateTo", endDate.Date.AddDays(1).AddTicks(-1));

                    filterDesc = $"Transactions From Date : {startDate:yyyy/MM/dd} To Date : {endDate:yyyy/MM/dd}";
                }
                else
                {
                    // Forcing the value means the response reports period mode even when "date"
                    // was asked for without dates.
                    mode = "period";
                    // With no PeriodFrom the current yyyymm is used, and a missing PeriodTo copies
                    // PeriodFrom, so the report covers one period.
                    var pFrom = request.PeriodFrom ?? (DateTime.Today.Year * 100 + DateTime.Today.Month);
                    var pTo = request.PeriodTo ?? pFrom;

                    // Swap if out of order
                    if (pFrom > pTo)
                    {
                        // Reversed bounds are swapped rather than rejected, so a From of 5 with a
                        // To of 2 becomes the range 2 to 5.
                        var tmp = pFrom;
                        pFrom = pTo;
                        pTo = tmp;
                    }

                    whereClauses.Add("a.TRANPERIOD >= @PeriodFrom AND a.TRANPERIOD <= @PeriodTo");
                    parameters.Add("PeriodFrom", pFrom);
                    parameters.Add("PeriodTo", pTo);

                    filterDesc = $"Transactions From Financial Period : {pFrom} To Financial Period : {pTo}";
                }

                // Transaction Types Filter
                string type = request.TranTypes?.ToUpperInvariant() ?? "ALL";
                // Matching ignores case, and any unrecognised value is treated as ALL and adds no
                // clause.
                if (type == "INVOICES")
                {
                    whereClauses.Add("a.TRANTYPE = 'DI'");
                    filterDesc += " [Invoices Only]";
                }
                else if (type == "CREDITS")
                {
                    whereClauses.Add("a.TRANTYPE = 'DC'");
                    filterDesc += " [Credit Notes Only]";
                }
                else if (type == "DEBITS")
                {
                    whereClauses.Add("a.TRANTYPE = 'DD'");
                    filterDesc += " [Debit Notes Only]";
                }
                else
                {
                    filterDesc += " [All Invoices, Credits & Debits]";
                }

                // Client Filter
                if (!string.IsNullOrWhiteSpace(request.DebCode) && request.DebCode != "ALL")
                {
                    whereClauses.Add("a.ACCOUNT = @DebCode");
                    parameters.Add("DebCode", request.DebCode.Trim());
                    filterDesc += $" Client: {request.DebCode}";
                }
                else
                {
                    filterDesc += " All Client Accounts";
                }

                // Fleet / Truck Filter
                if (!string.IsNullOrWhiteSpace(request.RegNo) && request.RegNo != "ALL")
                {
                    // One value is matched against both registration and fleet number. Load
                    // columns are NULL for transactions without a load, so those rows drop out
                    // while this filter is set.
                    whereClauses.Add("(l.REGNO = @RegNo OR l.FLEETNO = @RegNo)");
                    parameters.Add("RegNo", request.RegNo.Trim());
                    filterDesc += $" Fleet: {request.RegNo}";
                }
                else
                {
                    filterDesc += " All Fleet Numbers";
                }

                // Commodity / Product Filter
                if (request.CommodityNo.HasValue && request.CommodityNo.Value > 0)
                {
                    // The commodity is taken from the load, or from its contract when the load has
                    // none; a value of 0 or less means no filter. This filter adds nothing to
                    // filterDesc.
                    whereClauses.Add("COALESCE(l.COMMODITIESNO, ct.COMMODITIESNO) = @CommodityNo");
                    parameters.Add("CommodityNo", request.CommodityNo.Value);
                }

                // Store Number Filter
                if (request.StoreNo.HasValue && request.StoreNo.Value >= 0)
                {
                    // A missing commodity or store counts as store 0, so asking for store 0
                    // includes unmatched "General Freight" rows. Negative or null values mean all
                    // stores.
                    whereClauses.Add("COALESCE(cm.STORE, 0) = @StoreNo");
                    parameters.Add("StoreNo", request.StoreNo.Value);
                }

                // Free-text search box
                if (!string.IsNullOrWhiteSpace(request.Search))
                {
                    // The search is checked against transaction, client, load and commodity fields
                    // at once; a NULL joined column fails only its own LIKE, so the rest of the OR
                    // can still match.
                    whereClauses.Add(@"(
                        a.TRANNO LIKE @Search 
                        OR a.ACCOUNT LIKE @Search 
                        OR c.DEB_NAME LIKE @Search 
                        OR l.REGNO LIKE @Search 
                        OR l.FLEETNO LIKE @Search 
                        OR cm.NAME LIKE @Search 
                        OR cm.ITEMCODE LIKE @Search
                        OR a.REASON LIKE @Search
                    )");
                    // The trimmed text is wrapped in wildcards on both sides, so "abc" becomes
                    // "%abc%" and matches anywhere in a field.
                    parameters.Add("Search", $"%{request.Search.Trim()}%");
                }

                // With only the base clause this yields just the TRANTYPE test; each added filter
                // is appended with AND.
                string whereString = string.Join(" AND ", whereClauses);

                // The load is matched by LOADDIESELORDER when it is positive; otherwise the lowest
                // LOADCONNO whose CINVOICENO equals the transaction number is used. A NULL
                // LOADDIESELORDER satisfies neither branch and gets no load. Rows without a
                // commodity fall back to commodity 0, "General Freight" and store 0. The ORDER BY
                // matches the store-then-name grouping done later.
                var sql = $@"
                    SELECT 
                        a.AUTONO AS AutoNo,
                        a.TRANTYPE AS TranType,
                        a.TRANNO AS TranNo,
                        a.ACCOUNT AS AccountNo,
                        COALESCE(c.DEB_NAME, a.ACCOUNT) AS AccountName,
                        a.TRANDATE AS TranDate,
                        a.TRANPERIOD AS TranPeriod,
                        COALESCE(a.LINKEDINVNO, '') AS LinkedInvNo,
                        COALESCE(a.LOADDIESELORDER, 0) AS LoadconNo,
                        COALESCE(a.REASON, '') AS Reason,
                        COALESCE(l.REGNO, '') AS RegNo,
                        COALESCE(l.FLEETNO, '') AS FleetNo,
                        COALESCE(cm.NO, l.COMMODITIESNO, ct.COMMODITIESNO, 0) AS CommodityNo,
                        COALESCE(cm.NAME, 'General Freight') AS CommodityName,
                        COALESCE(cm.ITEMCODE, '') AS ItemCode,
                        COALESCE(cm.STORE, 0) AS StoreNo,
                        CASE 
                            WHEN a.TRANTYPE = 'DC' THEN -ABS(COALESCE(a.QTY, 0))
                            ELSE ABS(COALESCE(a.QTY, 0))
                        END AS Quantity,
                        CASE 
                            WHEN a.TRANTYPE = 'DC' THEN -ABS(COALESCE(a.UNITPRICE, 0))
                            ELSE ABS(COALESCE(a.UNITPRICE, 0))
                        END AS UnitPrice,
                        CASE 
                            WHEN a.TRANTYPE = 'DC' THEN -ABS(COALESCE(a.SUBTOTAL, 0))
                            ELSE ABS(COALESCE(a.SUBTOTAL, 0))
                        END AS AmountExcl,
                        CASE 
                            WHEN a.TRANTYPE = 'DC' THEN -ABS(COALESCE(a.VATAMOUNT, 0))
                            ELSE ABS(COALESCE(a.VATAMOUNT, 0))
                        END AS VatAmount,
                        CASE 
                            WHEN a.TRANTYPE = 'DC' THEN -ABS(COALESCE(a.CREDITAMOUNT, a.SUBTOTAL + a.VATAMOUNT, 0))
                            ELSE ABS(COALESCE(a.DEBITAMOUNT, a.SUBTOTAL + a.VATAMOUNT, 0))
                        END AS AmountIncl
                    FROM audittrans a
                    LEFT JOIN loadcons l ON (a.LOADDIESELORDER > 0 AND a.LOADDIESELORDER = l.LOADCONNO)
                                         OR (a.LOADDIESELORDER = 0 AND l.LOADCONNO = (
                                                SELECT MIN(l2.LOADCONNO) FROM loadcons l2
                                                WHERE l2.CINVOICENO = a.TRANNO))
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    LEFT JOIN commodities cm ON COALESCE(l.COMMODITIESNO, ct.COMMODITIESNO) = cm.NO
                    LEFT JOIN clients c ON a.ACCOUNT = c.DEB_CODE
                    WHERE {whereString}
                    ORDER BY COALESCE(cm.STORE, 0) ASC, cm.NAME ASC, a.TRANDATE ASC, a.TRANNO ASC;";

                // Dapper fills the DTO by alias. Amounts are made absolute in SQL and negated for
                // DC, so a credit stored as 200 or as -200 arrives as -200, while invoices and
                // debits arrive positive. For AmountIncl, credits prefer CREDITAMOUNT and the
                // others DEBITAMOUNT, each falling back to SUBTOTAL + VATAMOUNT, which becomes 0
                // when either part is NULL.
                var rows = (await conn.QueryAsync<StoreSalesTransactionRowDto>(sql, parameters)).ToList();

                // Compute running summary metrics
                var summary = new StoreSalesAnalysisSummaryDto
                {
                    TotalTransactions = rows.Count
                };

                // A single pass fills the display names and the summary; the base WHERE guarantees
                // each row lands in exactly one type bucket.
                foreach (var r in rows)
                {
                    // Map names
                    r.TranTypeName = r.TranType switch
                    {
                        "DI" => "Debtors Invoice",
                        "DC" => "Credit Note",
                        "DD" => "Debit Note",
                        _ => r.TranType
                    };

                    // Both branches produce the same "Store Number : N" form.
                    r.StoreName = r.StoreNo == 0 ? "Store Number : 0" : $"Store Number : {r.StoreNo}";

                    // Summary aggregations
                    if (r.TranType == "DI")
                    {
                        summary.InvoiceCount++;
                        summary.InvoiceAmountExcl += r.AmountExcl;
                        summary.InvoiceVatAmount += r.VatAmount;
                        summary.InvoiceAmountIncl += r.AmountIncl;
                        summary.InvoiceTons += r.Quantity;
                    }
                    else if (r.TranType == "DC")
                    {
                        // Credit buckets hold positive magnitudes even though the rows themselves
                        // are negative.
                        summary.CreditNoteCount++;
                        summary.CreditNoteAmountExcl += Math.Abs(r.AmountExcl);
                        summary.CreditNoteVatAmount += Math.Abs(r.VatAmount);
                        summary.CreditNoteAmountIncl += Math.Abs(r.AmountIncl);
                        summary.CreditNoteTons += Math.Abs(r.Quantity);
                    }
                    else if (r.TranType == "DD")
                    {
                        summary.DebitNoteCount++;
                        summary.DebitNoteAmountExcl += r.AmountExcl;
                        summary.DebitNoteVatAmount += r.VatAmount;
                        summary.DebitNoteAmountIncl += r.AmountIncl;
                        summary.DebitNoteTons += r.Quantity;
                    }

                    // Net totals add the signed values, so an invoice of 1000, a debit note of 50
                    // and a credit note of -200 net to 850, while CreditNoteAmountExcl shows 200.
                    // Summary totals are not rounded, unlike the group totals below.
                    summary.NetSalesAmountExcl += r.AmountExcl;
                    summary.NetVatAmount += r.VatAmount;
                    summary.NetSalesAmountIncl += r.AmountIncl;
                    summary.NetTons += r.Quantity;
                }

                // Group logic: Store -> Item subtotals
                var storesList = new List<StoreGroupDto>();
                // Stores are ordered by number ascending, and each store's totals are signed sums
                // like the net figures.
                var groupedByStore = rows.GroupBy(r => r.StoreNo).OrderBy(g => g.Key);

                foreach (var storeGroup in groupedByStore)
                {
                    int sNo = storeGroup.Key;
                    // Quantities are rounded to 3 decimals and money to 2, so a quantity sum of
                    // 12.34567 is reported as 12.346.
                    var storeNode = new StoreGroupDto
                    {
                        StoreNo = sNo,
                        StoreLabel = sNo == 0 ? "Store Number : 0" : $"Store Number : {sNo}",
                        TotalCount = storeGroup.Count(),
                        TotalQuantity = Math.Round(storeGroup.Sum(x => x.Quantity), 3),
                        TotalAmountExcl = Math.Round(storeGroup.Sum(x => x.AmountExcl), 2),
                        TotalVatAmount = Math.Round(storeGroup.Sum(x => x.VatAmount), 2),
                        TotalAmountIncl = Math.Round(storeGroup.Sum(x => x.AmountIncl), 2)
                    };

                    // The key includes code and name as well as the number, so a commodity whose
                    // code or name differs across rows forms separate subtotals. GroupBy keeps
                    // source order within each group, so transactions stay in date and number
                    // order.
                    var groupedByItem = storeGroup
                        .GroupBy(r => new { r.CommodityNo, r.ItemCode, r.CommodityName })
                        .OrderBy(g => g.Key.CommodityName);

                    foreach (var itemGroup in groupedByItem)
                    {
                        // The title is the item code followed by the name when a code exists, so
                        // code X1 with name Y gives "X1 Y"; otherwise it is the name alone.
                        var itemNode = new ItemSubtotalDto
                        {
                            CommodityNo = itemGroup.Key.CommodityNo,
                            ItemCode = itemGroup.Key.ItemCode,
                            CommodityName = itemGroup.Key.CommodityName,
                            ItemDisplayTitle = !string.IsNullOrWhiteSpace(itemGroup.Key.ItemCode) 
                                ? $"{itemGroup.Key.ItemCode} {itemGroup.Key.CommodityName}".Trim() 
                                : itemGroup.Key.CommodityName,
                            Count = itemGroup.Count(),
                            TotalQuantity = Math.Round(itemGroup.Sum(x => x.Quantity), 3),
                            TotalAmountExcl = Math.Round(itemGroup.Sum(x => x.AmountExcl), 2),
                            TotalVatAmount = Math.Round(itemGroup.Sum(x => x.VatAmount), 2),
                            TotalAmountIncl = Math.Round(itemGroup.Sum(x => x.AmountIncl), 2),
                            Transactions = itemGroup.ToList()
                        };

                        storeNode.Items.Add(itemNode);
                    }

                    storesList.Add(storeNode);
                }

                // The item count adds up the subtotal groups of every store.
                summary.TotalStoresCount = storesList.Count;
                summary.TotalItemsCount = storesList.Sum(s => s.Items.Count);

                return Ok(new StoreSalesAnalysisResponseDto
                {
                    FilterDescription = filterDesc,
                    Mode = mode,
                    Summary = summary,
                    Stores = storesList
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to generate Stores Sales Analysis report", details = ex.Message });
            }
        }

        /// <summary>
        /// Collects everything about one transaction number: the latest audit row with client
        /// details, its loads, extra invoice lines, adjustments, any linked source invoice and the
        /// multi-load log entry.
        /// </summary>
        [HttpGet("doc-detail/{docNo}")]
        public async Task<IActionResult> GetDocumentDetail(string docNo)
        {
            // Blank input is rejected before a connection is opened.
            if (string.IsNullOrWhiteSpace(docNo))
            {
                return BadRequest(new { error = "Document number is required." });
            }

            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                string cleanDocNo = docNo.Trim();

                // 1. Fetch Audit Trans Header details with customer data
                var headerSql = @"
                    SELECT a.*, c.DEB_NAME AS ClientName, ci.DEB_VAT_NO AS ClientVatNo,
                           ci.DEB_POSTAL_NO1 AS ClientAddress1, ci.DEB_POSTAL_NO2 AS ClientAddress2,
                           ci.DEB_CONTACT_PERSON1 AS ContactPerson, ci.DEB_TEL_NO1 AS TelNo,
                           ci.DEB_INVOICE_EMAIL AS InvoiceEmail
                    FROM audittrans a
                    LEFT JOIN clients c ON a.ACCOUNT = c.DEB_CODE
                    LEFT JOIN clients_info ci ON a.ACCOUNT = ci.DEB_CODE
                    WHERE a.TRANNO = @DocNo
                    ORDER BY a.AUTONO DESC
                    LIMIT 1;";

                // Several audit rows can share a TRANNO; the one with the highest AUTONO is taken.
                var auditDoc = await conn.QueryFirstOrDefaultAsync(headerSql, new { DocNo = cleanDocNo });

                // 2. Fetch Line Loads from loadcons (dispatches, stores, commodities)
                int loadNo = Convert.ToInt32(auditDoc?.LOADDIESELORDER == null ? 0 : auditDoc!.LOADDIESELORDER);
                // loadNo is 0 when there is no header or the header has no load order, which turns
                // off the second condition so that only loads whose CINVOICENO equals this number
                // return.
                var loadsSql = @"
                    SELECT l.*, cm.NAME AS CommodityName, cm.ITEMCODE AS CommodityItemCode,
                           COALESCE(cm.STORE, 0) AS StoreNo, ct.CONTRACTNAME AS ContractName,
                           s.CRNAME AS SubcontractorName
                    FROM loadcons l
                    LEFT JOIN commodities cm ON l.COMMODITIESNO = cm.NO
                    LEFT JOIN contracts ct ON l.CONTRACTNO = ct.CONTRACTNO
                    LEFT JOIN subgeneralinfo s ON l.SUBCODE = s.CRNUMBER
                    WHERE l.CINVOICENO = @DocNo
                       OR (l.LOADCONNO = @LoadNo AND @LoadNo > 0)
                    ORDER BY l.LOADCONNO ASC;";

                var loads = (await conn.QueryAsync(loadsSql, new { DocNo = cleanDocNo, LoadNo = loadNo })).ToList();

                // 3. Fetch additional line items
                var additionalSql = @"
                    SELECT * 
                    FROM multiinvoiceadditional 
                    WHERE CINVOICENO = @DocNo 
                    ORDER BY AUTONO ASC;";

                // Extra lines filed under this invoice number, in the order they were entered.
                var additionalLines = (await conn.QueryAsync(additionalSql, new { DocNo = cleanDocNo })).ToList();

                // 4. Fetch invoice adjustments
                var adjSql = @"
                    SELECT * 
                    FROM invoice_adjustments 
                    WHERE doc_no = @DocNo OR invoice_no = @DocNo 
                    ORDER BY doc_date DESC, id DESC;";

                // An adjustment matches whether the number appears as its own document number or
                // as the invoice it refers to, newest first.
                var adjustments = (await conn.QueryAsync(adjSql, new { DocNo = cleanDocNo })).ToList();

                // 5. Fetch linked source invoice (for Credit/Debit Notes)
                object? linkedInvoice = null;
                // The lookup runs only when the header names a linked invoice, which applies to
                // credit and debit notes.
                string linkedNo = (string)(auditDoc?.LINKEDINVNO ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(linkedNo))
                {
                    var linkSql = @"
                        SELECT a.TRANNO AS InvoiceNo, a.TRANDATE AS InvoiceDate, 
                               a.SUBTOTAL AS Subtotal, a.VATAMOUNT AS VatAmount, 
                               a.DEBITAMOUNT AS TotalIncl, a.REASON AS Reason
                        FROM audittrans a
                        WHERE a.TRANNO = @LinkedNo
                        LIMIT 1;";
                    linkedInvoice = await conn.QueryFirstOrDefaultAsync(linkSql, new { LinkedNo = linkedNo });
                }

                // 6. Multi-load invoice log details
                dynamic? multiLog = await conn.QueryFirstOrDefaultAsync("SELECT * FROM multiloadinvoices WHERE INVOICENO = @DocNo LIMIT 1;", new { DocNo = cleanDocNo });

                // With no header or a NULL type, the document is treated as DI. Here DI is named
                // "Tax Invoice", whereas the report labels it "Debtors Invoice".
                string tranType = auditDoc != null ? (string)(auditDoc.TRANTYPE ?? "DI") : "DI";
                string tranTypeName = tranType switch
                {
                    "DI" => "Tax Invoice",
                    "DC" => "Credit Note",
                    "DD" => "Debit Note",
                    _ => tranType
                };

                // An unknown number still returns 200 with a null auditDoc; the other queries have
                // already run, so loads or lines filed under that number can still appear.
                return Ok(new
                {
                    docNo = cleanDocNo,
                    tranType,
                    tranTypeName,
                    auditDoc,
                    multiLog,
                    loads,
                    additionalLines,
                    adjustments,
                    linkedInvoice
                });
            }
            catch (Exception ex)
            {
                // The message includes the untrimmed docNo as received.
                return StatusCode(500, new { error = "Failed to load document details for " + docNo, details = ex.Message });
            }
        }

        // --- DTO CLASSES ---
        public class StoreSalesAnalysisFilterRequest
        {
            /// <summary>
            /// Bound from GetReport's query string; every filter is optional, and blank or sentinel
            /// values mean no restriction.
            /// </summary>
            public string FilterMode { get; set; } = "period"; // "period" or "date"
            /// <summary>
            /// Periods are yyyymm integers; a missing PeriodFrom means the current month.
            /// </summary>
            public int? PeriodFrom { get; set; }
            public int? PeriodTo { get; set; }
            /// <summary>
            /// These dates are used only in date mode, and the time of day is ignored on both ends.
            /// </summary>
            public DateTime? DateFrom { get; set; }
            public DateTime? DateTo { get; set; }
            public string TranTypes { get; set; } = "ALL"; // "INVOICES", "CREDITS", "DEBITS", "ALL"
            public int? StoreNo { get; set; } // null or -1 for All
            /// <summary>
            /// Blank or the exact text "ALL" means every client.
            /// </summary>
            public string? DebCode { get; set; }
            /// <summary>
            /// Matched against both registration and fleet number.
            /// </summary>
            public string? RegNo { get; set; }
            /// <summary>
            /// Null, zero or negative means every commodity.
            /// </summary>
            public int? CommodityNo { get; set; }
            /// <summary>
            /// Trimmed and matched as a substring across several fields.
            /// </summary>
            public string? Search { get; set; }
        }

        /// <summary>
        /// Accumulated in GetReport; all amounts here are unrounded sums.
        /// </summary>
        public class StoreSalesAnalysisSummaryDto
        {
            /// <summary>
            /// The count of all returned rows, whatever their type.
            /// </summary>
            public int TotalTransactions { get; set; }
            
            // Summaries by Type
            public int InvoiceCount { get; set; }
            public decimal InvoiceAmountExcl { get; set; }
            public decimal InvoiceVatAmount { get; set; }
            public decimal InvoiceAmountIncl { get; set; }
            /// <summary>
            /// "Tons" fields are sums of the Quantity column.
            /// </summary>
            public decimal InvoiceTons { get; set; }

            /// <summary>
            /// Every credit-note total is a positive magnitude, unlike the negative credit rows.
            /// </summary>
            public int CreditNoteCount { get; set; }
            public decimal CreditNoteAmountExcl { get; set; }
            public decimal CreditNoteVatAmount { get; set; }
            public decimal CreditNoteAmountIncl { get; set; }
            public decimal CreditNoteTons { get; set; }

            public int DebitNoteCount { get; set; }
            public decimal DebitNoteAmountExcl { get; set; }
            public decimal DebitNoteVatAmount { get; set; }
            public decimal DebitNoteAmountIncl { get; set; }
            public decimal DebitNoteTons { get; set; }

            // Net Totals (Invoices + Debit Notes - Credit Notes)
            public decimal NetSalesAmountExcl { get; set; }
            /// <summary>
            /// Net fields are signed sums over all rows.
            /// </summary>
            public decimal NetVatAmount { get; set; }
            public decimal NetSalesAmountIncl { get; set; }
            public decimal NetTons { get; set; }
            /// <summary>
            /// The number of store groups and of item subtotals across them, set after grouping.
            /// </summary>
            public int TotalStoresCount { get; set; }
            public int TotalItemsCount { get; set; }
        }

        /// <summary>
        /// Filled by Dapper from the report query's aliases; TranTypeName and StoreName are set
        /// afterwards in the loop. Credit-note rows carry negative quantity and amounts.
        /// </summary>
        public class StoreSalesTransactionRowDto
        {
            public int AutoNo { get; set; }
            public string TranType { get; set; } = string.Empty;
            public string TranTypeName { get; set; } = string.Empty;
            public string TranNo { get; set; } = string.Empty;
            public string AccountNo { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
            public DateTime TranDate { get; set; }
            public int TranPeriod { get; set; }
            public string LinkedInvNo { get; set; } = string.Empty;
            public int LoadconNo { get; set; }
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string Reason { get; set; } = string.Empty;
            public int CommodityNo { get; set; }
            public string CommodityName { get; set; } = string.Empty;
            public string ItemCode { get; set; } = string.Empty;
            public int StoreNo { get; set; }
            public string StoreName { get; set; } = string.Empty;
            public decimal Quantity { get; set; }
            public decimal UnitPrice { get; set; }
            public decimal AmountExcl { get; set; }
            public decimal VatAmount { get; set; }
            public decimal AmountIncl { get; set; }
        }

        /// <summary>
        /// One commodity within one store, with signed totals rounded like the store totals.
        /// </summary>
        public class ItemSubtotalDto
        {
            public int CommodityNo { get; set; }
            public string ItemCode { get; set; } = string.Empty;
            public string CommodityName { get; set; } = string.Empty;
            public string ItemDisplayTitle { get; set; } = string.Empty;
            public int Count { get; set; }
            public decimal TotalQuantity { get; set; }
            public decimal TotalAmountExcl { get; set; }
            public decimal TotalVatAmount { get; set; }
            public decimal TotalAmountIncl { get; set; }
            /// <summary>
            /// Holds the same row objects that were summed, kept in the query's date and number
            /// order.
            /// </summary>
            public List<StoreSalesTransactionRowDto> Transactions { get; set; } = new List<StoreSalesTransactionRowDto>();
        }

        /// <summary>
        /// One store's node in the report tree, with its item subtotals ordered by commodity name.
        /// </summary>
        public class StoreGroupDto
        {
            public int StoreNo { get; set; }
            public string StoreLabel { get; set; } = string.Empty;
            public int TotalCount { get; set; }
            public decimal TotalQuantity { get; set; }
            public decimal TotalAmountExcl { get; set; }
            public decimal TotalVatAmount { get; set; }
            public decimal TotalAmountIncl { get; set; }
            public List<ItemSubtotalDto> Items { get; set; } = new List<ItemSubtotalDto>();
        }

        /// <summary>
        /// Mode reports the mode actually applied, which is "period" whenever date mode lacked
        /// dates.
        /// </summary>
        public class StoreSalesAnalysisResponseDto
        {
            public string FilterDescription { get; set; } = string.Empty;
            public string Mode { get; set; } = "period";
            public StoreSalesAnalysisSummaryDto Summary { get; set; } = new StoreSalesAnalysisSummaryDto();
            public List<StoreGroupDto> Stores { get; set; } = new List<StoreGroupDto>();
        }
    }
}
