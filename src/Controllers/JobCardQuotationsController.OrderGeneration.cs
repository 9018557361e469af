/*
 * Turns one or more quotations on a job card into purchase orders inside a single database
 * transaction. The approval settings and the caller's order limit are read once. Then, for each
 * distinct quotation id, the endpoint locks and checks the quotation row, inserts a purchorder
 * header and its purchorderdetail lines, and marks the quotation ORDERED with the new order
 * number. A failed check or an exception rolls back the whole transaction, so either every
 * requested quotation gets an order or none does. The audit entry is written only after the
 * commit.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class JobCardQuotationsController : ControllerBase
{
    [HttpPost("generate-orders")]
    public async Task<IActionResult> GenerateOrdersFromQuotes([FromBody] GenerateOrdersFromQuotesRequest request)
    {
        // Requests with no body, a non-positive job card number or an empty id list are rejected
        // before any connection is opened.
        if (request == null || request.JobCardNo <= 0 || request.QuotationIds == null || request.QuotationIds.Count == 0)
        {
            return BadRequest(new { message = "Job Card number and at least one approved quotation are required." });
        }

        // The resolved value is used both as the key for the limit lookup and as the approvedby
        // stamp on orders.
        var user = ResolveUser(request.UserCode);

        using var conn = _dbConnectionFactory.CreateConnection();
        conn.Open();
        // One transaction spans every quotation, so the FOR UPDATE row locks hold until the end
        // and a later failure also undoes the orders already created for earlier ids.
        using var tx = conn.BeginTransaction();

        try
        {
            var (orderApprovalActive, quoteApprovalEnabled) = await GetApprovalSettingsAsync(conn, tx);

            // The value -1 means no limit check, and it stays -1 when order approval is off. When
            // approval is on, the default becomes 0, so a caller with no workemail row gets orders
            // left unapproved.
            decimal userLimit = -1.00m;
            if (orderApprovalActive)
            {
                userLimit = 0.00m;
                // The same value is matched against either SLNCODE or EMAIL. LIMIT 1 takes a
                // single row if several match.
                var limit = await conn.QueryFirstOrDefaultAsync<decimal?>(@"SELECT maxorderconfirmamount FROM workemail WHERE SLNCODE = @Code OR EMAIL = @Code LIMIT 1", new { Code = user }, tx);
                if (limit.HasValue) userLimit = limit.Value;
            }

            // Identify generated columns in purchorderdetail to avoid computing non-calculable expressions (like TOTALEXCL, TOTALVAT)
            var poGeneratedCols = (await conn.QueryAsync<string>(@"
                    SELECT COLUMN_NAME FROM information_schema.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'purchorderdetail' AND EXTRA LIKE '%GENERATED%'", transaction: tx)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var createdOrders = new List<object>();

            // Distinct stops a repeated id from being processed twice. Without it, the second pass
            // would see the linked_order_no just set in this transaction and reject the whole
            // request.
            foreach (var qId in request.QuotationIds.Distinct())
            {
                // 1. Load & verify quotation
                var q = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT * FROM jobcard_quotations 
                    WHERE id = @Id AND jobcard_no = @JobCardNo LIMIT 1 FOR UPDATE",
                    new { Id = qId, JobCardNo = request.JobCardNo }, tx);

                if (q == null)
                {
                    // Rolling back here discards the orders already inserted for earlier
                    // quotations in this request.
                    tx.Rollback();
                    return NotFound(new { message = $"Quotation #{qId} not found on Job Card #{request.JobCardNo}." });
                }

                // A quotation already linked to an order is refused, so one quotation can never
                // produce two orders.
                if (q.linked_order_no != null)
                {
                    tx.Rollback();
                    return BadRequest(new { message = $"Quotation #{qId} already has Order #{q.linked_order_no}." });
                }

                // A null status becomes an empty string and fails the check. When quote approval
                // is off, any status is accepted.
                string status = ((string?)q.status ?? "").Trim().ToUpperInvariant();
                if (quoteApprovalEnabled && status != "APPROVED")
                {
                    tx.Rollback();
                    return BadRequest(new { message = $"Quotation #{qId} must be APPROVED before generating an order." });
                }

                // 2. Load lines
                var lines = await conn.QueryAsync<dynamic>(@"SELECT * FROM jobcard_quotation_lines WHERE quotation_id = @Id ORDER BY id ASC", new { Id = qId }, tx);
                var qLines = lines.ToList();

                // The order totals come from the quotation header, not from summing its lines. A
                // null total counts as 0.
                decimal totalExcl = Convert.ToDecimal(q.total_excl ?? 0);
                decimal totalVat = Convert.ToDecimal(q.total_vat ?? 0);
                decimal totalIncl = Convert.ToDecimal(q.total_incl ?? 0);

                // By default the order is approved and stamped with the user and the current UTC
                // time, which is what happens when order approval is off.
                string poApproved = "Y";
                string? poApprovedBy = user;
                DateTime? poApprovedDate = DateTime.UtcNow;
                if (orderApprovalActive)
                {
                    // With a limit of 5000, a total of 4800 is approved and 5200 is not. A stored
                    // limit of -1 approves any amount, and a limit of 0 approves none.
                    if (userLimit == -1.00m || (userLimit > 0m && totalIncl <= userLimit))
                    {
                        poApproved = "Y";
                    }
                    else
                    {
                        poApproved = "N";
                        poApprovedBy = null;
                        poApprovedDate = null;
                    }
                }

                // For example, quote_number "Q-12" gives "QUOTE#Q-12", while a blank number on
                // quotation 37 gives "QUOTE#37".
                string quoteRef = string.IsNullOrWhiteSpace((string?)q.quote_number) ? $"QUOTE#{qId}" : "QUOTE#" + (string?)q.quote_number;

                // 3. Insert purchorder
                const string insertOrderSql = @"
                        INSERT INTO purchorder (
                            ACCOUNTCODE, ORDERDATE, TOTALCOSTEXCL, TOTALCOSTVAT, TOTALCOSTINCL,
                            SITECODE, REMARKS, docketno, REFNO, approved, approvedby, approveddate, COMPLETED, quotation_id
                        ) VALUES (
                            @AccountCode, @OrderDate, @TotalExcl, @TotalVat, @TotalIncl,
                            @SiteCode, @Remarks, @DocketNo, @RefNo, @Approved, @ApprovedBy, @ApprovedDate, 'N', @QuotationId
                        );
                        SELECT LAST_INSERT_ID();";

                // LAST_INSERT_ID in the same command returns the auto-increment order number. A
                // non-positive SiteCode falls back to site 1, and the order date is the UTC date.
                var orderNo = await conn.ExecuteScalarAsync<int>(insertOrderSql, new
                {
                    AccountCode = (string?)q.supplier_code,
                    OrderDate = DateTime.UtcNow.Date,
                    TotalExcl = totalExcl,
                    TotalVat = totalVat,
                    TotalIncl = totalIncl,
                    SiteCode = request.SiteCode > 0 ? request.SiteCode : 1,
                    Remarks = string.IsNullOrWhiteSpace(request.Remarks) ? $"Generated from {quoteRef} for JC #{request.JobCardNo}" : request.Remarks,
                    DocketNo = $"JC-{request.JobCardNo}",
                    RefNo = quoteRef,
                    Approved = poApproved,
                    ApprovedBy = poApprovedBy,
                    ApprovedDate = poApprovedDate,
                    QuotationId = qId
                }, tx);

                // Total columns that the database computes itself are left out of the insert.
                // Because the generated set is read once, this list is the same for every
                // quotation.
                var colsList = new List<string> { "ORDERNO", "STOCKITEM", "STOCKCODE", "STOCKDESCRIPTION", "STOCKQTY", "STOCKUNITPRICE", "VATITEM", "VATPERC" };
                if (!poGeneratedCols.Contains("TOTALEXCL")) colsList.Add("TOTALEXCL");
                if (!poGeneratedCols.Contains("TOTALVAT")) colsList.Add("TOTALVAT");
                if (!poGeneratedCols.Contains("TOTALINCL")) colsList.Add("TOTALINCL");
                colsList.AddRange(new[] { "WAREHOUSENO", "DELQTY", "COMPLETED", "category", "reason", "costdescription" });

                // Parameter names equal the column names, so the one statement serves both the
                // per-line branch and the summary-line branch.
                string insertLineSql = $@"INSERT INTO purchorderdetail ({string.Join(", ", colsList)}) VALUES ({string.Join(", ", colsList.Select(c => "@" + c))});";

                if (qLines.Count > 0)
                {
                    foreach (var line in qLines)
                    {
                        var p = new DynamicParameters();
                        p.Add("ORDERNO", orderNo);
                        // A missing field gets a default: not a stock item, quantity 1, VAT
                        // applied at 15%, and zero prices and totals.
                        p.Add("STOCKITEM", (string?)line.stock_item ?? "N");
                        p.Add("STOCKCODE", (string?)line.stock_code ?? "");
                        p.Add("STOCKDESCRIPTION", (string?)line.description ?? "");
                        p.Add("STOCKQTY", Convert.ToDecimal(line.qty ?? 1m));
                        p.Add("STOCKUNITPRICE", Convert.ToDecimal(line.unit_price ?? 0m));
                        p.Add("VATITEM", (string?)line.vat_item ?? "Y");
                        p.Add("VATPERC", Convert.ToDecimal(line.vat_perc ?? 15m));
                        p.Add("TOTALEXCL", Convert.ToDecimal(line.line_excl ?? 0m));
                        p.Add("TOTALVAT", Convert.ToDecimal(line.line_vat ?? 0m));
                        p.Add("TOTALINCL", Convert.ToDecimal(line.line_incl ?? 0m));
                        // Zero delivered quantity and COMPLETED N mark a line with nothing
                        // received yet.
                        p.Add("WAREHOUSENO", 0);
                        p.Add("DELQTY", 0m);
                        p.Add("COMPLETED", "N");
                        p.Add("category", 0);
                        p.Add("reason", quoteRef);
                        p.Add("costdescription", 0);

                        await conn.ExecuteAsync(insertLineSql, p, tx);
                    }
                }
                else
                {
                    // A quotation with no lines becomes a single line of quantity 1 priced at the
                    // whole excl total.
                    var p = new DynamicParameters();
                    p.Add("ORDERNO", orderNo);
                    p.Add("STOCKITEM", "N");
                    p.Add("STOCKCODE", "");
                    p.Add("STOCKDESCRIPTION", $"Job Card #{request.JobCardNo} - {quoteRef}");
                    p.Add("STOCKQTY", 1m);
                    p.Add("STOCKUNITPRICE", totalExcl);
                    p.Add("VATITEM", totalVat > 0m ? "Y" : "N");
                    // The rate is derived from the header totals: excl 1000 and VAT 150 give
                    // 15.00. With zero VAT the line is non-VAT at 0%.
                    p.Add("VATPERC", totalVat > 0m && totalExcl > 0m ? Math.Round((totalVat / totalExcl) * 100, 2) : 0.00m);
                    p.Add("TOTALEXCL", totalExcl);
                    p.Add("TOTALVAT", totalVat);
                    p.Add("TOTALINCL", totalIncl);
                    p.Add("WAREHOUSENO", 0);
                    p.Add("DELQTY", 0m);
                    p.Add("COMPLETED", "N");
                    p.Add("category", 0);
                    p.Add("reason", quoteRef);
                    p.Add("costdescription", 0);

                    await conn.ExecuteAsync(insertLineSql, p, tx);
                }

                // 4. Update quotation with linked order
                await conn.ExecuteAsync(@"
                        UPDATE jobcard_quotations
                        SET status = 'ORDERED',
                            linked_order_no = @OrderNo
                        WHERE id = @Id;",
                    new { OrderNo = orderNo, Id = qId }, tx);

                // The summary is added only after the quotation has been marked ORDERED. Approved
                // reports whether the order was approved when created.
                createdOrders.Add(new
                {
                    QuotationId = qId,
                    OrderNo = orderNo,
                    Supplier = (string?)q.supplier_code,
                    SupplierName = (string?)q.supplier_name ?? "",
                    TotalIncl = totalIncl,
                    Approved = poApproved == "Y"
                });
            }

            // The commit happens once, after every quotation has passed its checks and been
            // written.
            tx.Commit();

            // One audit entry is written per request, carrying the count of orders created.
            await _auditService.LogAsync("JobCardQuotation", request.JobCardNo.ToString(), "GENERATE_ORDER_FROM_QUOTE", HttpContext, null, null, $"Generated {createdOrders.Count} PO(s) from approved quotations on Job Card #{request.JobCardNo}");

            return Ok(new
            {
                message = $"Generated {createdOrders.Count} Purchase Order(s) successfully.",
                createdOrders
            });
        }
        catch (Exception ex)
        {
            // Any exception undoes all orders created in this request, and the exception message
            // is returned in the 500 response.
            tx.Rollback();
            return StatusCode(500, new { message = "Failed to generate orders from quotations: " + ex.Message });
        }
    }
}
