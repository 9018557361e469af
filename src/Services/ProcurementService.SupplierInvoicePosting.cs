/*
 * Posts a supplier tax invoice against a delivery note and its purchase order inside one database
 * transaction, or rolls the transaction back and returns a failure result. It rejects duplicate
 * supplier and invoice pairs, then updates stock costs for each line by the active costing method
 * (average, FIFO layer or standard) and upserts the supplier purchase cost. It then writes a
 * credit audittrans row and, when a job card number is given, a jobcardsuppinv row. It marks the
 * delivery note invoiced and the purchase order completed, and flags each linked job card invoiced
 * once it has no open orders left. It commits and then writes an audit log entry.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Dapper;


namespace Talnomex.Dashboard.Backend.Services
{
    public partial class ProcurementService : IProcurementService
    {
        public async Task<ProcurementActionResult<bool>> PostSupplierInvoiceAsync(PostSupplierInvoiceRequest request, HttpContext? httpContext = null)
        {
            // Rejects a blank invoice number, a delivery number of zero or less, and a null or
            // empty line list before any connection is opened; the account code is not checked
            // here.
            if (string.IsNullOrWhiteSpace(request.InvoiceNo) || request.DelNo <= 0 || request.Lines == null || request.Lines.Count == 0)
            {
                return new ProcurementActionResult<bool> { Success = false, Message = "Valid Supplier Tax Invoice Number, Delivery Note #, and invoice lines are required." };
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            // The connection is opened only if the factory returned it closed, because
            // BeginTransaction below needs an open connection.
            if (connection.State != ConnectionState.Open) connection.Open();

            // Every later query and write, including the validator and costing method lookup, is
            // passed this connection and transaction, so a rollback undoes all stock, layer, order
            // and job card changes together.
            using var transaction = connection.BeginTransaction();
            try
            {
                // 1. Duplicate Validation
                var dupResult = await _supplierInvoiceValidator.CheckDuplicateSupplierInvoiceAsync(request.AccountCode.Trim(), request.InvoiceNo.Trim(), existingConn: connection, existingTran: transaction);
                // A null validator result counts as not a duplicate; on a duplicate the rollback
                // has nothing to undo yet, and the validator's own message is returned.
                if (dupResult != null && dupResult.IsDuplicate)
                {
                    transaction.Rollback();
                    return new ProcurementActionResult<bool> { Success = false, Message = dupResult.ErrorMessage };
                }

                // 2. Fetch active costing method
                var costingMethod = await GetActiveCostingMethodAsync(connection, transaction);

                // Calculate header totals
                decimal invoiceTotalExcl = 0m;
                // The header totals add up the already rounded line amounts, so the excl, VAT and
                // incl totals always equal the sums of the per-line values.
                decimal invoiceTotalVat = 0m;
                decimal invoiceTotalIncl = 0m;

                // 3. Process Invoice Lines & Costing Updates
                foreach (var line in request.Lines)
                {
                    // Math.Round on decimals uses banker's rounding, so qty 3 at 12.345 gives
                    // 37.035, which becomes 37.04; at 15% VAT that gives 5.556, rounded to 5.56,
                    // for an inclusive line total of 42.60.
                    decimal lineTotalExcl = Math.Round(line.InvoicedQty * line.InvoicedUnitPrice, 2);
                    decimal lineVat = Math.Round(lineTotalExcl * (line.VatPerc / 100m), 2);
                    decimal lineTotalIncl = lineTotalExcl + lineVat;

                    invoiceTotalExcl += lineTotalExcl;
                    invoiceTotalVat += lineVat;
                    invoiceTotalIncl += lineTotalIncl;

                    // Standard Dapper lookup for default profit parameters
                    var stockParams = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT STOCKSTDPERC, STOCKDEDPERC, STOCKSPEPERC 
                        FROM stockmain 
                        WHERE STOCKCODE = @StockCode", new { StockCode = line.StockCode.Trim() }, transaction);

                    // A missing stockmain row or a null column leaves that markup percentage at 0.
                    decimal stdPerc = stockParams?.STOCKSTDPERC is not null ? Convert.ToDecimal(stockParams.STOCKSTDPERC) : 0m;
                    decimal dedPerc = stockParams?.STOCKDEDPERC is not null ? Convert.ToDecimal(stockParams.STOCKDEDPERC) : 0m;
                    decimal spePerc = stockParams?.STOCKSPEPERC is not null ? Convert.ToDecimal(stockParams.STOCKSPEPERC) : 0m;

                    // A site or warehouse code of zero or below defaults to 1, and that same pair
                    // keys every stock, layer and supplier cost statement for the line.
                    int site = request.SiteCode > 0 ? request.SiteCode : 1;
                    int wh = line.WarehouseNo > 0 ? line.WarehouseNo : 1;

                    // The costing method string is matched exactly against "AVG" and "FIFO"; any
                    // other value, including null, takes the standard branch.
                    if (costingMethod == "AVG")
                    {
                        var stockInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT STOCKQTY, AVGCOST, COSTPRICE 
                            FROM stock 
                            WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse",
                            new { StockCode = line.StockCode.Trim(), SiteCode = site, Warehouse = wh }, transaction);

                        // With no stock row for the site and warehouse, the quantity and average
                        // both start at 0, so the new average becomes the invoiced price.
                        decimal currentQty = stockInfo?.STOCKQTY != null ? Convert.ToDecimal(stockInfo.STOCKQTY) : 0m;
                        decimal currentAvgCost = stockInfo?.AVGCOST != null ? Convert.ToDecimal(stockInfo.AVGCOST) : 0m;
                        // An average of zero or below falls back to the row's current COSTPRICE
                        // when that is not null.
                        if (currentAvgCost <= 0m && stockInfo?.COSTPRICE != null)
                        {
                            currentAvgCost = Convert.ToDecimal(stockInfo.COSTPRICE);
                        }

                        // AVGCOST = ((CUR_QTY * CUR_AVGCOST) + (NEW_QTY * NEW_COST)) / (CUR_QTY + NEW_QTY)
                        decimal totalQty = currentQty + line.InvoicedQty;
                        // Example: 10 on hand at 5.00 and 30 received at 7.00 gives (50 + 210) /
                        // 40 = 6.50; if the combined quantity is zero or negative, such as -30 on
                        // hand plus 30 received, the invoiced price is used, which avoids dividing
                        // by zero.
                        decimal newAvgCost = totalQty > 0m ? Math.Round(((currentQty * currentAvgCost) + (line.InvoicedQty * line.InvoicedUnitPrice)) / totalQty, 2) : line.InvoicedUnitPrice;

                        // Each markup adds its percentage to the new average, so 6.50 with a 20%
                        // standard percentage gives 7.80.
                        decimal newCostWithStd = Math.Round(newAvgCost * (1 + stdPerc / 100m), 2);
                        decimal newCostWithDed = Math.Round(newAvgCost * (1 + dedPerc / 100m), 2);
                        decimal newCostWithSpe = Math.Round(newAvgCost * (1 + spePerc / 100m), 2);

                        string updateStockSql = @"
                            UPDATE stock SET
                                AVGCOST = @AvgCost,
                                COSTPRICE = @CostPrice,
                                LASTPURCHASEDATE = @LastPurchaseDate
                            WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse;";

                        // Writes the new average, the latest invoiced price as COSTPRICE and the
                        // invoice date; if no stock row matches the code, site and warehouse, the
                        // UPDATE changes nothing and no row is created.
                        await connection.ExecuteAsync(updateStockSql, new
                        {
                            AvgCost = newAvgCost,
                            CostPrice = line.InvoicedUnitPrice,
                            LastPurchaseDate = request.InvoiceDate,
                            StockCode = line.StockCode.Trim(),
                            SiteCode = site,
                            Warehouse = wh
                        }, transaction);
                    }
                    else if (costingMethod == "FIFO")
                    {
                        // Each invoice line adds a new cost layer whose remaining quantity starts
                        // equal to the quantity received and which is not marked exhausted.
                        string insertLayerSql = @"
                            INSERT INTO stock_fifo_layers (
                                STOCKCODE, SITECODE, WAREHOUSE, INVOICE_NO, INVOICE_DATE,
                                SUPPLIER_CODE, QTY_RECEIVED, QTY_REMAINING, UNIT_COST, IS_EXHAUSTED
                            ) VALUES (
                                @StockCode, @SiteCode, @Warehouse, @InvoiceNo, @InvoiceDate,
                                @SupplierCode, @QtyReceived, @QtyRemaining, @UnitCost, 0
                            );";

                        await connection.ExecuteAsync(insertLayerSql, new
                        {
                            StockCode = line.StockCode.Trim(),
                            SiteCode = site,
                            Warehouse = wh,
                            InvoiceNo = request.InvoiceNo.Trim(),
                            InvoiceDate = request.InvoiceDate,
                            SupplierCode = request.AccountCode.Trim(),
                            QtyReceived = line.InvoicedQty,
                            QtyRemaining = line.InvoicedQty,
                            UnitCost = line.InvoicedUnitPrice
                        }, transaction);

                        // Picks the oldest layer that is not exhausted, by invoice date and then
                        // layer id. The layer just inserted qualifies, so an older open layer's
                        // cost wins over the new invoice price.
                        string selectNextCostSql = @"
                            SELECT UNIT_COST 
                            FROM stock_fifo_layers 
                            WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse AND IS_EXHAUSTED = 0
                            ORDER BY INVOICE_DATE ASC, LAYER_ID ASC 
                            LIMIT 1;";

                        // ExecuteScalarAsync returns null when no row is found, and the next line
                        // handles that case.
                        decimal? nextCost = await connection.ExecuteScalarAsync<decimal?>(selectNextCostSql, new
                        {
                            StockCode = line.StockCode.Trim(),
                            SiteCode = site,
                            Warehouse = wh
                        }, transaction);

                        // When no open layer is found, the invoiced price of this line becomes the
                        // FIFO cost.
                        decimal fifoCost = nextCost.HasValue ? nextCost.Value : line.InvoicedUnitPrice;

                        string updateFifoStockSql = @"
                            UPDATE stock SET
                                CURRENT_FIFO_COST = @FifoCost,
                                COSTPRICE = @CostPrice,
                                LASTPURCHASEDATE = @LastPurchaseDate
                            WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse;";

                        // Stores the oldest open layer cost as CURRENT_FIFO_COST, while COSTPRICE
                        // still takes the latest invoiced price.
                        await connection.ExecuteAsync(updateFifoStockSql, new
                        {
                            FifoCost = fifoCost,
                            CostPrice = line.InvoicedUnitPrice,
                            LastPurchaseDate = request.InvoiceDate,
                            StockCode = line.StockCode.Trim(),
                            SiteCode = site,
                            Warehouse = wh
                        }, transaction);
                    }
                    else
                    {
                        // Standard Method: update the cost price and last purchase date only
                        decimal newCostWithStd = Math.Round(line.InvoicedUnitPrice * (1 + stdPerc / 100m), 2);
                        // These markups mirror the average branch but are based on the invoiced
                        // price, so 10.00 with a 20% percentage gives 12.00.
                        decimal newCostWithDed = Math.Round(line.InvoicedUnitPrice * (1 + dedPerc / 100m), 2);
                        decimal newCostWithSpe = Math.Round(line.InvoicedUnitPrice * (1 + spePerc / 100m), 2);

                        string updateStdStockSql = @"
                            UPDATE stock SET
                                COSTPRICE = @CostPrice,
                                LASTPURCHASEDATE = @LastPurchaseDate
                            WHERE STOCKCODE = @StockCode AND SITECODE = @SiteCode AND WAREHOUSE = @Warehouse;";

                        // The standard method leaves AVGCOST and CURRENT_FIFO_COST untouched and
                        // only sets the last price and purchase date.
                        await connection.ExecuteAsync(updateStdStockSql, new
                        {
                            CostPrice = line.InvoicedUnitPrice,
                            LastPurchaseDate = request.InvoiceDate,
                            StockCode = line.StockCode.Trim(),
                            SiteCode = site,
                            Warehouse = wh
                        }, transaction);
                    }

                    // Update stock_supplier_costs
                    string upsertSupplierCostSql = @"
                        INSERT INTO stock_supplier_costs (
                            STOCKCODE, SITECODE, SUPPLIER_ID, PURCHASE_COST, IS_PREFERRED
                        ) VALUES (
                            @StockCode, @SiteCode, 1, @Cost, 'Y'
                        )
                        ON DUPLICATE KEY UPDATE
                            PURCHASE_COST = VALUES(PURCHASE_COST);";

                    // Upserts a row with supplier id 1 and preferred flag 'Y'; when the unique key
                    // already exists, only PURCHASE_COST is replaced and the preferred flag stays
                    // as it was.
                    await connection.ExecuteAsync(upsertSupplierCostSql, new
                    {
                        StockCode = line.StockCode.Trim(),
                        SiteCode = site,
                        Cost = line.InvoicedUnitPrice
                    }, transaction);
                }

                // 5. Create Accounting audittrans entry (Financial CREDIT entry)
                try 
                {
                    // Records the whole inclusive invoice total as a credit of type 'CI' with
                    // system type 2 and zero debit, and sets the balance due to the same amount.
                    string insertAuditTransSql = @"
                        INSERT INTO audittrans (
                            TRANDATE, TRANPERIOD, TRANTYPE, ACCOUNT, SYSTEMTYPE,
                            CREDITAMOUNT, DEBITAMOUNT,
                            TRANNO, REASON, BALANCEDUE
                        ) VALUES (
                            @TranDate, @TranPeriod, 'CI', @Account, 2,
                            @CreditAmount, 0.00,
                            @TranNo, @Reason, @CreditAmount
                        );";

                    // The period is year times 100 plus month, so month 3 of a year Y gives Y03.
                    // Any exception from this insert is caught and discarded, so posting goes on
                    // without this row.
                    await connection.ExecuteAsync(insertAuditTransSql, new
                    {
                        TranDate = request.InvoiceDate,
                        TranPeriod = request.InvoiceDate.Year * 100 + request.InvoiceDate.Month,
                        Account = request.AccountCode.Trim(),
                        CreditAmount = invoiceTotalIncl,
                        TranNo = request.InvoiceNo.Trim(),
                        Reason = $"Supplier Tax Invoice {request.InvoiceNo.Trim()} (PO #{request.OrderNo})"
                    }, transaction);
                }
                catch { /* Ignore non-critical audit tran issues */ }

                // 5.5 Create Job Card Supplier Invoice (jobcardsuppinv) if linked to job cards
                if (!string.IsNullOrWhiteSpace(request.JobCardNo))
                {
                    // Captures the three header totals with paid and credit amounts starting at 0;
                    // a failure here is also swallowed and does not stop the posting.
                    try 
                    {
                        string insertJobCardSuppInvSql = @"
                            INSERT INTO jobcardsuppinv (
                                JOBCARDNO, INVNO, INVDATE, TOTALEXCL, TOTALVAT, TOTALINCL, TOTALPAID, TOTALCREDIT
                            ) VALUES (
                                @JobCardNo, @InvNo, @InvDate, @TotalExcl, @TotalVat, @TotalIncl, 0, 0
                            );";

                        await connection.ExecuteAsync(insertJobCardSuppInvSql, new
                        {
                            JobCardNo = request.JobCardNo.Trim(),
                            InvNo = request.InvoiceNo.Trim(),
                            InvDate = request.InvoiceDate,
                            TotalExcl = invoiceTotalExcl,
                            TotalVat = invoiceTotalVat,
                            TotalIncl = invoiceTotalIncl
                        }, transaction);
                    }
                    catch { /* Ignore secondary child table failures */ }
                }

                // Local server time is used: its date part completes the purchase order, and the
                // full timestamp is stored on job cards.
                var now = DateTime.Now;
                // Uses the authenticated user name, or "SYSTEM" when there is no context or name,
                // cut to its first 20 characters.
                var user = (httpContext?.User?.Identity?.Name ?? "SYSTEM").Length > 20 ? (httpContext?.User?.Identity?.Name ?? "SYSTEM").Substring(0, 20) : (httpContext?.User?.Identity?.Name ?? "SYSTEM");

                // 6. Mark Delivery Note as Invoiced & Complete Purchase Order
                await connection.ExecuteAsync("UPDATE purchdelivery SET INVOICED = 'Y' WHERE DELNO = @DelNo", new { DelNo = request.DelNo }, transaction);

                // The order must be marked completed with its invoice number before the job card
                // check below, because that check counts only orders that are not completed and
                // have no invoice number, so it leaves this order out.
                await connection.ExecuteAsync(@"UPDATE purchorder SET 
                    INVOICENO = @InvoiceNo,
                    COMPLETED = 'Y',
                    COMPLETEDDATE = @Now,
                    COMPLETEDUSER = @User
                WHERE ORDERNO = @OrderNo", new { InvoiceNo = request.InvoiceNo.Trim(), Now = now.Date, User = user, OrderNo = request.OrderNo }, transaction);

                // 7. Mark Linked Job Cards as Invoiced
                // Find all job card IDs associated with this PO (Header OR Detail lines)
                var linkedJcIds = (await connection.QueryAsync<int>(@"
                    SELECT JOBCARDNO FROM jobcards WHERE ORDERNO = @OrderNo AND COALESCE(JOBCARDCANCEL, 'N') != 'Y'
                    UNION
                    SELECT DISTINCT jobcardno FROM jobcarddetail WHERE detlorderno = @OrderNo",
                                new { OrderNo = request.OrderNo }, transaction)).Distinct().ToList();

                // The UNION already removes duplicate ids and Distinct repeats that; cancelled
                // header-linked job cards are left out, but detail-linked ones are not.
                if (linkedJcIds.Count > 0)
                {
                    // Reads the jobcards column names from the current schema, since the extra
                    // INVOICED, INVOICEDATE and INVOICEDBY columns are set only when an INVOICED
                    // column exists there.
                    var jcCols = await connection.QueryAsync<string>(@"SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'jobcards'", transaction: transaction);
                    var jcColSet = jcCols.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    string setInvoicedCols = jcColSet.Contains("INVOICED") 
                        ? "CNVOICED = 'Y', CINVOICEDATE = @InvDate, CINVOICEDBY = @User, INVOICED = 'Y', INVOICEDATE = @InvDate, INVOICEDBY = @User"
                        : "CNVOICED = 'Y', CINVOICEDATE = @InvDate, CINVOICEDBY = @User";

                    foreach (var jcId in linkedJcIds)
                    {
                        // Counts orders tied to this job card by its header or detail lines that
                        // are not cancelled, not completed and have a null, blank or '0' invoice
                        // number.
                        int remainingOrders = await connection.ExecuteScalarAsync<int>(@"
                            SELECT COUNT(DISTINCT p.ORDERNO)
                            FROM purchorder p
                            WHERE COALESCE(p.ORDCANCEL, 'N') != 'Y'
                              AND COALESCE(p.COMPLETED, 'N') != 'Y'
                              AND (p.INVOICENO IS NULL OR TRIM(p.INVOICENO) = '' OR TRIM(p.INVOICENO) = '0')
                              AND (
                                  p.ORDERNO = (SELECT j.ORDERNO FROM jobcards j WHERE j.JOBCARDNO = @JcId)
                                  OR p.ORDERNO IN (SELECT d.detlorderno FROM jobcarddetail d WHERE d.jobcardno = @JcId AND d.detlorderno > 0)
                              )", new { JcId = jcId }, transaction);

                        // A job card is flagged as invoiced only when none of its orders remain
                        // open, so a card spread over several orders stays open until its last one
                        // is invoiced.
                        if (remainingOrders == 0)
                        {
                            // The SET list is one of two fixed strings chosen above; the date,
                            // user and id are still passed as parameters.
                            await connection.ExecuteAsync("UPDATE jobcards SET " + setInvoicedCols + " WHERE JOBCARDNO = @JcId", new { InvDate = now, User = user, JcId = jcId }, transaction);
                        }
                    }
                }

                // The audit log below runs after the commit and outside the transaction.
                transaction.Commit();


                // Write audit trail
                await _auditService.LogAsync("purchinvoice", request.InvoiceNo.Trim(), "POST_SUPPLIER_INVOICE",
                    httpContext, details: $"Posted Supplier Tax Invoice {request.InvoiceNo.Trim()} against Delivery #{request.DelNo} totaling R {invoiceTotalIncl:F2} (Method: {costingMethod})");

                // The success message quotes the invoice number as supplied, without trimming it.
                return new ProcurementActionResult<bool>
                {
                    Success = true,
                    Message = $"Supplier Invoice '{request.InvoiceNo}' posted successfully. Stock cost updated via {costingMethod} method.",
                    Data = true
                };
            }
            catch (Exception ex)
            {
                // Any exception from the validator, the lookups or the writes lands here; the
                // whole transaction is rolled back and the exception message is returned in the
                // failure result.
                transaction.Rollback();
                return new ProcurementActionResult<bool> { Success = false, Message = "Failed to post supplier invoice: " + ex.Message };
            }
        }
    }
}
