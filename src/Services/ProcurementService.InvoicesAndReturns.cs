/*
 * Lists supplier invoices, lists stock that can be sent back to a supplier, and posts such a
 * return. GetInvoicesAsync builds one WHERE clause and uses it for both a count query and a paged
 * query, so the total and the page always share the same filters. GetReturnableItemsAsync loads up
 * to 50 stock rows that have free quantity, then runs one extra query for each serialized row to
 * attach its available serial numbers. PostSupplierReturnAsync runs every line of a return in one
 * transaction: it checks and lowers stock, marks serials, and writes stocktrans and audittrans
 * rows. Only after the commit does it write to the application audit service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Http;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class ProcurementService : IProcurementService
    {
        public async Task<PagedProcurementResult<SupplierInvoiceSummaryDto>> GetInvoicesAsync(
            string? search,
            int? siteCode,
            DateTime? fromDate,
            DateTime? toDate,
            int page,
            int pageSize)
        {
            // Bad paging input is replaced rather than rejected. A pageSize of 0 or 150 becomes
            // 20, and page 3 with size 20 gives offset 40.
            if (page < 1) page = 1;
            if (pageSize < 1 || pageSize > 100) pageSize = 20;
            var offset = (page - 1) * pageSize;

            using var connection = _dbConnectionFactory.CreateConnection();

            // This base condition keeps only purchase orders that carry a non-empty invoice
            // number, and every optional filter is ANDed onto it.
            var whereClauses = new List<string> { "po.INVOICENO IS NOT NULL AND po.INVOICENO != ''" };
            var parameters = new DynamicParameters();

            if (!string.IsNullOrWhiteSpace(search))
            {
                // The search refers to s.CRNAME, so both the count query and the page query must
                // keep the subgeneralinfo join.
                whereClauses.Add("(po.INVOICENO LIKE @Search OR po.ACCOUNTCODE LIKE @Search OR s.CRNAME LIKE @Search OR po.ORDERNO LIKE @Search)");
                // The trimmed term is wrapped for a contains match, so "  abc " becomes "%abc%";
                // the value is bound as a parameter and never spliced into the SQL.
                parameters.Add("Search", $"%{search.Trim()}%");
            }

            // A site code of zero or below means all sites, just as a null does.
            if (siteCode.HasValue && siteCode.Value > 0)
            {
                whereClauses.Add("po.SITECODE = @SiteCode");
                parameters.Add("SiteCode", siteCode.Value);
            }

            if (fromDate.HasValue)
            {
                whereClauses.Add("po.ORDERDATE >= @FromDate");
                // Only the date part is bound, so any time of day passed in fromDate or toDate is
                // dropped.
                parameters.Add("FromDate", fromDate.Value.Date);
            }

            if (toDate.HasValue)
            {
                whereClauses.Add("po.ORDERDATE <= @ToDate");
                parameters.Add("ToDate", toDate.Value.Date);
            }

            var whereClause = "WHERE " + string.Join(" AND ", whereClauses);

            var countSql = $@"
                SELECT COUNT(*) 
                FROM purchorder po
                LEFT JOIN subgeneralinfo s ON po.ACCOUNTCODE = s.CRNUMBER
                {whereClause};";

            // The count runs with the filter parameters alone, before Limit and Offset are added,
            // and gives the unpaged total.
            var total = await connection.ExecuteScalarAsync<int>(countSql, parameters);

            // DelNo holds one delivery number for the order, or 0 when none exists. A blank
            // supplier name falls back to the account code, and a blank site description falls
            // back to "Site #" plus the code.
            var querySql = $@"
                SELECT 
                    po.INVOICENO AS InvoiceNo,
                    po.ORDERDATE AS InvoiceDate,
                    po.ORDERNO AS OrderNo,
                    COALESCE((SELECT DELNO FROM purchdelivery pd WHERE pd.ORDERNO = po.ORDERNO LIMIT 1), 0) AS DelNo,
                    po.ACCOUNTCODE AS AccountCode,
                    COALESCE(NULLIF(TRIM(s.CRNAME), ''), po.ACCOUNTCODE) AS SupplierName,
                    po.TOTALCOSTEXCL AS TotalCostExcl,
                    po.TOTALCOSTVAT AS TotalCostVat,
                    po.TOTALCOSTINCL AS TotalCostIncl,
                    po.SITECODE AS SiteCode,
                    COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', po.SITECODE)) AS SiteName,
                    po.docketno AS JobCardNo
                FROM purchorder po
                LEFT JOIN subgeneralinfo s ON po.ACCOUNTCODE = s.CRNUMBER
                LEFT JOIN sites st ON po.SITECODE = st.CODE
                {whereClause}
                ORDER BY po.ORDERNO DESC
                LIMIT @Limit OFFSET @Offset;";

            // These two are added to the same parameter object after the count, so only the page
            // query uses them.
            parameters.Add("Limit", pageSize);
            parameters.Add("Offset", offset);

            var data = await connection.QueryAsync<SupplierInvoiceSummaryDto>(querySql, parameters);

            return new PagedProcurementResult<SupplierInvoiceSummaryDto>
            {
                Total = total,
                Page = page,
                PageSize = pageSize,
                TotalPages = (int)Math.Ceiling((double)total / pageSize),
                Data = data
            };
        }

        public async Task<IEnumerable<ReturnableItemDto>> GetReturnableItemsAsync(
            string? search,
            int? siteCode,
            string? supplierCode)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // An item is returnable only while stock on hand exceeds what job cards and requests
            // have reserved. For example, 10 in stock less 3 on job cards and 2 requested leaves
            // 5, so the row is listed.
            var whereClauses = new List<string> { "(s.STOCKQTY - (s.JOBCARDQTY + s.REQUESTQTY)) > 0" };
            var parameters = new DynamicParameters();

            if (!string.IsNullOrWhiteSpace(search))
            {
                whereClauses.Add("(s.STOCKCODE LIKE @Search OR sm.STOCKDESC LIKE @Search)");
                // The search matches the stock code or the description of the joined stockmain
                // row, and the value is bound as a parameter.
                parameters.Add("Search", $"%{search.Trim()}%");
            }

            if (siteCode.HasValue && siteCode.Value > 0)
            {
                whereClauses.Add("s.SITECODE = @SiteCode");
                parameters.Add("SiteCode", siteCode.Value);
            }

            var whereClause = "WHERE " + string.Join(" AND ", whereClauses);

            // The CASE turns the 'Y' flag into 1 or 0 so it can bind to the boolean Serialized
            // field that the loop below filters on. Results are sorted by description and capped
            // at 50 rows.
            var sql = $@"
                SELECT 
                    s.STOCKCODE AS StockCode,
                    sm.STOCKDESC AS StockDesc,
                    s.SITECODE AS SiteCode,
                    s.WAREHOUSE AS Warehouse,
                    s.STOCKQTY AS StockQty,
                    (s.STOCKQTY - (s.JOBCARDQTY + s.REQUESTQTY)) AS AvailableQty,
                    s.COSTPRICE AS CurrentCost,
                    (CASE WHEN sm.SERIALIZED = 'Y' THEN 1 ELSE 0 END) AS Serialized
                FROM stock s
                JOIN stockmain sm ON s.STOCKCODE = sm.STOCKCODE
                {whereClause}
                ORDER BY sm.STOCKDESC ASC
                LIMIT 50;";

            // Materialised to a list so the loop below can fill in serials on the same objects
            // that are returned.
            var items = (await connection.QueryAsync<ReturnableItemDto>(sql, parameters)).ToList();

            // This runs one query per serialized item, so up to 50 queries for a full page, each
            // returning at most 100 AVAILABLE serials for that exact code, site and warehouse.
            foreach (var item in items.Where(i => i.Serialized))
            {
                var serialSql = @"
                    SELECT SERIAL_NUMBER 
                    FROM stock_serials 
                    WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse AND STATUS = 'AVAILABLE'
                    LIMIT 100;";
                
                var serials = await connection.QueryAsync<string>(serialSql, new { item.StockCode, item.SiteCode, item.Warehouse });
                item.AvailableSerials = serials.ToList();
            }

            return items;
        }

        public async Task<ProcurementActionResult<string>> PostSupplierReturnAsync(PostSupplierReturnRequest request, HttpContext? httpContext = null)
        {
            // The request is rejected before any connection is opened when it has no supplier or
            // no lines.
            if (string.IsNullOrWhiteSpace(request.SupplierCode) || request.Lines == null || request.Lines.Count == 0)
            {
                return new ProcurementActionResult<string>
                {
                    Success = false,
                    Message = "Supplier code and return lines are required."
                };
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            // BeginTransaction needs an open connection, so this opens it only when the factory
            // returned it closed.
            if (connection.State != ConnectionState.Open) connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                // A caller-supplied credit note number is used trimmed. Otherwise one is built
                // from the UTC date and a number from 100 to 998, since Random.Next excludes the
                // upper bound.
                var creditNoteNo = !string.IsNullOrWhiteSpace(request.CreditNoteNo) 
                    ? request.CreditNoteNo.Trim() 
                    : $"CRN-{DateTime.UtcNow:yyyyMMdd}-{new Random().Next(100, 999)}";

                decimal totalExcl = 0, totalVat = 0, totalIncl = 0;

                foreach (var line in request.Lines)
                {
                    // Lines with zero or negative quantity are skipped and add nothing to the
                    // totals.
                    if (line.ReturnQty <= 0) continue;

                    // Each line is rounded to cents before it is added to the totals. For example,
                    // qty 3 at 12.50 gives 37.50; 15% VAT gives 5.625, which Math.Round rounds to
                    // the even 5.62, so the line total incl is 43.12.
                    decimal lineTotalExcl = Math.Round(line.ReturnQty * line.UnitCreditPrice, 2);
                    decimal lineTotalVat = Math.Round(lineTotalExcl * (line.VatPerc / 100m), 2);
                    decimal lineTotalIncl = lineTotalExcl + lineTotalVat;

                    totalExcl += lineTotalExcl;
                    totalVat += lineTotalVat;
                    totalIncl += lineTotalIncl;

                    // A missing or zero site or warehouse defaults to 1. The same values are used
                    // for the stock check, the update and the transaction row.
                    int site = request.SiteCode > 0 ? request.SiteCode : 1;
                    int wh = line.Warehouse > 0 ? line.Warehouse : 1;

                    // 1. Get and validate current stock levels
                    var stockRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        @"SELECT STOCKQTY, JOBCARDQTY, REQUESTQTY 
                          FROM stock 
                          WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse",
                        new { StockCode = line.StockCode.Trim(), SiteCode = site, Warehouse = wh }, transaction);

                    if (stockRow == null)
                    {
                        // The rollback undoes the stock and serial changes already made for
                        // earlier lines, so a return that fails part way leaves nothing posted.
                        transaction.Rollback();
                        return new ProcurementActionResult<string>
                        {
                            Success = false,
                            Message = $"No stock record found for item '{line.StockCode}' at Site {site}, WH {wh}."
                        };
                    }

                    // This is the same availability formula as GetReturnableItemsAsync, read
                    // inside the transaction. Stock of 10 with 3 on job cards and 2 requested
                    // gives 5, so a return of 6 is refused.
                    decimal available = Convert.ToDecimal(stockRow.STOCKQTY) - (Convert.ToDecimal(stockRow.JOBCARDQTY) + Convert.ToDecimal(stockRow.REQUESTQTY));
                    if (available < line.ReturnQty)
                    {
                        transaction.Rollback();
                        return new ProcurementActionResult<string>
                        {
                            Success = false,
                            Message = $"Insufficient available stock for item '{line.StockCode}'. Available: {available:F2}, Return: {line.ReturnQty:F2}."
                        };
                    }

                    // 2. Update aggregate stock quantity
                    var updateSql = @"
                        UPDATE stock 
                        SET STOCKQTY = STOCKQTY - @ReturnQty 
                        WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse;";
                    // Only STOCKQTY is lowered; the reserved quantities stay the same, so the
                    // available quantity drops by exactly ReturnQty.
                    await connection.ExecuteAsync(updateSql, new 
                    { 
                        ReturnQty = line.ReturnQty, 
                        StockCode = line.StockCode.Trim(), 
                        SiteCode = site, 
                        Warehouse = wh 
                    }, transaction);

                    // 3. Lifecycle update for serialized parts
                    var isSerialized = await connection.ExecuteScalarAsync<string>(
                        "SELECT SERIALIZED FROM stockmain WHERE STOCKCODE = @StockCode",
                        new { StockCode = line.StockCode.Trim() }, transaction);

                    // A missing SERIALIZED value counts as not serialized, and 'y' matches the
                    // same as 'Y'.
                    if ((isSerialized ?? "").Equals("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        // The number of serials must equal the quantity as an integer, so a return
                        // of 3 needs exactly 3 serials. The stock update already made for this
                        // line is undone by the rollback.
                        if (line.SerialNumbers == null || line.SerialNumbers.Count != (int)line.ReturnQty)
                        {
                            transaction.Rollback();
                            return new ProcurementActionResult<string>
                            {
                                Success = false,
                                Message = $"Serialized item '{line.StockCode}' requires {(int)line.ReturnQty} serial number(s) to return."
                            };
                        }
                        foreach (var sn in line.SerialNumbers)
                        {
                            // Each listed serial is moved out of stock by its code, site and
                            // serial number.
                            await connection.ExecuteAsync(@"
                                UPDATE stock_serials 
                                SET STATUS = 'RETURNED_TO_SUPPLIER' 
                                WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND SERIAL_NUMBER = @SerialNo",
                                new { StockCode = line.StockCode.Trim(), SiteCode = site, SerialNo = sn.Trim() }, transaction);
                        }
                    }

                    // 4. Insert stock transaction with TranType CC and the return reason
                    try
                    {
                        var tranSql = @"
                            INSERT INTO stocktrans (
                                TRANDATE, TRANTYPE, STOCKCODE, CREDITQTY, UNITPRICE,
                                TRANNO, ACCOUNTCODE, SITECODE, WAREHOUSENO, STOCKDESCRIPTION, reason
                            ) VALUES (
                                @TranDate, 'CC', @StockCode, @CreditQty, @UnitPrice,
                                @TranNo, @AccountCode, @SiteCode, @WarehouseNo, @Description, @Reason
                            );";
                        // One CC row is written per line under the shared credit note number, with
                        // the return quantity in CREDITQTY and the stock code used as the
                        // description.
                        await connection.ExecuteAsync(tranSql, new
                        {
                            TranDate = request.ReturnDate,
                            StockCode = line.StockCode.Trim(),
                            CreditQty = line.ReturnQty,
                            UnitPrice = line.UnitCreditPrice,
                            TranNo = creditNoteNo,
                            AccountCode = request.SupplierCode.Trim(),
                            SiteCode = site,
                            WarehouseNo = wh,
                            Description = line.StockCode.Trim(),
                            Reason = "Return to Supplier: " + request.Reason
                        }, transaction);
                    }
                    catch { }
                }

                // 5. Log audit trail record (debited to supplier account code)
                try
                {
                    var auditSql = @"
                        INSERT INTO audittrans (
                            TRANDATE, TRANPERIOD, TRANTYPE, ACCOUNT, SYSTEMTYPE,
                            CREDITAMOUNT, DEBITAMOUNT,
                            TRANNO, REASON
                        ) VALUES (
                            @TranDate, @TranPeriod, 'CC', @Account, 2,
                            0.00, @DebitAmount,
                            @TranNo, @Reason
                        );";
                    // A single audit row covers the whole return and debits the supplier with the
                    // VAT-inclusive total of all lines. TranPeriod is year times 100 plus month,
                    // so month 3 of year Y gives Y*100+3.
                    await connection.ExecuteAsync(auditSql, new
                    {
                        TranDate = request.ReturnDate,
                        TranPeriod = request.ReturnDate.Year * 100 + request.ReturnDate.Month,
                        Account = request.SupplierCode.Trim(),
                        DebitAmount = totalIncl,
                        TranNo = creditNoteNo,
                        Reason = $"Credit Note / RTS {creditNoteNo} ({request.Reason})"
                    }, transaction);
                }
                catch { }

                // All lines are committed together, and the application audit entry below is
                // written only after this point.
                transaction.Commit();

                // Log to application audit log
                await _auditService.LogAsync(
                    "stock_return",
                    creditNoteNo,
                    "RETURN_PARTS_TO_SUPPLIER",
                    httpContext,
                    null,
                    null,
                    $"Returned parts to supplier {request.SupplierCode} under Credit Note #{creditNoteNo} totaling R {totalIncl:F2}",
                    null,
                    null);

                return new ProcurementActionResult<string>
                {
                    Success = true,
                    Message = "Parts returned successfully under Credit Note #" + creditNoteNo + ".",
                    Data = creditNoteNo
                };
            }
            catch (Exception ex)
            {
                // Any exception thrown before the commit undoes every change for this return, and
                // the message is passed back to the caller.
                transaction.Rollback();
                return new ProcurementActionResult<string>
                {
                    Success = false,
                    Message = "Failed to post return: " + ex.Message
                };
            }
        }
    }
}
