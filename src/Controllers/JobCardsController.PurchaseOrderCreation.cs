/*
 * Creates a purchase order and its lines from a jobcard request inside one database transaction.
 * It reads company settings first and computes the order totals. It then applies the quotation
 * policy and checks any linked quotation. It decides approval from the submitter's limit. Finally
 * it inserts the header, marks the quotation as ordered, and inserts each line. Every rejection or
 * exception rolls the transaction back, so no partial order is left.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Controllers;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class JobCardsController : ControllerBase
    {
        // ══════════════════════════════════════════════════════════════════════════
        //  ORDER APPROVAL — CREATE PURCHASE ORDER FROM JOBCARD
        // ══════════════════════════════════════════════════════════════════════════
        [HttpPost("create-purchase-order")]
        public async Task<IActionResult> CreatePurchaseOrder([FromBody] CreatePoFromJobcardRequest request)
        {
            // This check runs before any connection is opened, so a missing creditor costs no
            // database work.
            if (string.IsNullOrWhiteSpace(request.AccountCode))
                return BadRequest(new { error = "Company / Creditor is required to create a Purchase Order." });

            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            // Every read and write below uses this transaction. If a later step fails, the header,
            // the quotation update and the lines are all undone together.
            using var tx = connection.BeginTransaction();

            try
            {
                // Fetch system settings (orderapproval, maint_quotation_enabled, maint_quote_policy, maint_quote_threshold_amount, maint_quote_approval_enabled)
                var settings = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT
                        COALESCE(orderapproval, 'N') AS OrderApproval,
                        COALESCE(maint_quotation_enabled, 'N') AS MaintQuotationEnabled,
                        COALESCE(maint_quote_policy, 'OPTIONAL') AS MaintQuotePolicy,
                        COALESCE(maint_quote_threshold_amount, 0.00) AS MaintQuoteThresholdAmount,
                        COALESCE(maint_quote_approval_enabled, 'Y') AS MaintQuoteApprovalEnabled
                    FROM companyinfo LIMIT 1", transaction: tx);

                // If companyinfo has no row, settings is null and each flag falls back to the same
                // default the SQL COALESCE would give. Flags match "Y" case-insensitively after
                // trimming.
                bool orderApprovalActive = (((string)settings?.OrderApproval) ?? "N").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
                bool quotationEnabled = (((string)settings?.MaintQuotationEnabled) ?? "N").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
                string quotePolicy = (((string)settings?.MaintQuotePolicy) ?? "OPTIONAL").Trim().ToUpperInvariant();
                // A missing threshold becomes 0. Under ABOVE_AMOUNT, that means any order with a
                // positive total needs a quotation.
                decimal quoteThreshold = settings?.MaintQuoteThresholdAmount == null ? 0m : Convert.ToDecimal(settings.MaintQuoteThresholdAmount);
                bool quoteApprovalEnabled = (((string)settings?.MaintQuoteApprovalEnabled) ?? "Y").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);

                // Calculate raw PO totals from request lines
                decimal totalCostExcl = 0m;
                decimal totalCostVat  = 0m;

                foreach (var item in request.Lines)
                {
                    // Each line is rounded to cents before summing. For example, 3 × 12.345 =
                    // 37.035 rounds to 37.04 (ties go to the even digit), and at 15% VAT gives
                    // 5.556, which rounds to 5.56. The same formula is repeated for the detail
                    // rows, so the header totals equal the sum of the stored lines.
                    decimal lineExcl = Math.Round(item.StockQty * item.StockUnitPrice, 2);
                    // VAT is added only when VatItem is exactly "Y"; the match is case-sensitive.
                    decimal lineVat  = item.VatItem == "Y" ? Math.Round(lineExcl * (item.VatPerc / 100m), 2) : 0m;
                    totalCostExcl += lineExcl;
                    totalCostVat  += lineVat;
                }
                decimal totalCostIncl = totalCostExcl + totalCostVat;

                // ── QUOTATION ENFORCEMENT: 3-TIER GATE (OPTIONAL-ONLY BYPASS) ──
                // Enforce the quotation policy whenever maintenance quotations are enabled.
                if (quotationEnabled)
                {
                    if (!request.QuotationId.HasValue)
                    {
                        // OPTIONAL, or any unrecognised policy, never blocks. ABOVE_AMOUNT uses a
                        // strict comparison: with a threshold of 5000.00, a 5000.00 order passes
                        // and a 5000.01 order is rejected.
                        bool mustHaveQuote = quotePolicy == "REQUIRED" || (quotePolicy == "ABOVE_AMOUNT" && totalCostIncl > quoteThreshold);
                        if (mustHaveQuote)
                        {
                            // The transaction is rolled back explicitly before each early return,
                            // because nothing has been written yet and the transaction must not
                            // stay open.
                            tx.Rollback();
                            string msg = quotePolicy == "ABOVE_AMOUNT"
                                ? $"An approved quotation is required for Purchase Orders above {quoteThreshold:N2}."
                                : "An approved quotation is required to create a Purchase Order.";
                            return BadRequest(new { error = msg });
                        }
                    }
                }

                // If a quotation ID was provided, validate it is in 'approved' status
                if (request.QuotationId.HasValue)
                {
                    // A supplied quotation is checked even when quotations are disabled. FOR
                    // UPDATE locks the row until commit or rollback, so two requests for the same
                    // quotation run one after the other, and the second one sees linked_order_no
                    // already set.
                    var quote = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT id, status, supplier_code, linked_order_no FROM jobcard_quotations WHERE id = @Id LIMIT 1 FOR UPDATE",
                        new { Id = request.QuotationId.Value }, transaction: tx);

                    if (quote == null)
                    {
                        tx.Rollback();
                        return NotFound(new { error = $"Quotation #{request.QuotationId.Value} not found." });
                    }

                    // A quotation can back only one order.
                    if (quote.linked_order_no != null)
                    {
                        tx.Rollback();
                        return BadRequest(new { error = string.Format("Quotation #{0} is already linked to Order #{1}.", request.QuotationId.Value, quote.linked_order_no) });
                    }

                    string quoteStatus = ((string)(quote.status ?? "")).Trim().ToUpperInvariant();
                    // When quotation approval is switched off, a quotation in any status may be
                    // used, as long as it exists and is not yet linked.
                    if (quoteApprovalEnabled && quoteStatus != "APPROVED")
                    {
                        tx.Rollback();
                        return BadRequest(new { error = $"Quotation #{request.QuotationId.Value} must be APPROVED before generating an order (current status: {quoteStatus})." });
                    }
                }

                string approvedStatus = "N";
                string? approvedBy = null;
                DateTime? approvedDate = null;
                bool autoApproved = false;
                // A limit of -1 is returned as-is when the approval flow is off. In that case the
                // order is stored unapproved with no approver.
                decimal userLimit = -1.00m;

                if (orderApprovalActive)
                {
                    // With the flow on, the limit starts at 0. It stays 0 if no user code was
                    // given, no workemail row matches, or the column is NULL, and a limit of 0
                    // never auto-approves.
                    userLimit = 0.00m;
                    // Fetch authorization limit for submitter from workemail
                    if (!string.IsNullOrWhiteSpace(request.UserCode))
                    {
                        // The user code is matched against either SLNCODE or EMAIL, and the first
                        // match wins.
                        decimal? foundLimit = await connection.QueryFirstOrDefaultAsync<decimal?>(
                            "SELECT maxorderconfirmamount FROM workemail WHERE SLNCODE = @Code OR EMAIL = @Code LIMIT 1",
                            new { Code = request.UserCode.Trim() }, transaction: tx);
                        if (foundLimit.HasValue)
                            userLimit = foundLimit.Value;
                    }

                    // User creation limit == -1.00 means unlimited (auto-approved)
                    // Otherwise automatically approve if the limit is positive and the PO is within it
                    if (userLimit == -1.00m || (userLimit > 0.00m && totalCostIncl <= userLimit))
                    {
                        approvedStatus = "Y";
                        // The approver falls back to "AUTO" only when UserCode is null; an empty
                        // or blank code is stored as given.
                        approvedBy     = request.UserCode ?? "AUTO";
                        approvedDate   = DateTime.UtcNow;
                        autoApproved   = true;
                    }
                    else
                    {
                        approvedStatus = "N";
                        autoApproved   = false;
                    }
                }

                // 1. Insert Header
                var insertHeadSql = @"
                    INSERT INTO purchorder (
                        ACCOUNTCODE, ORDERDATE, TOTALCOSTEXCL, TOTALCOSTVAT, TOTALCOSTINCL,
                        SITECODE, REMARKS, docketno, REFNO, approved, approvedby, approveddate, COMPLETED, quotation_id
                    ) VALUES (
                        @AccountCode, @OrderDate, @TotalCostExcl, @TotalCostVat, @TotalCostIncl,
                        @SiteCode, @Remarks, @DocketNo, @RefNo, @Approved, @ApprovedBy, @ApprovedDate, 'N', @QuotationId
                    );
                    SELECT LAST_INSERT_ID();";

                // LAST_INSERT_ID runs in the same batch on the same connection, so it returns the
                // number just generated for this header. That number is needed for the quotation
                // link and for every line.
                int orderNo = await connection.ExecuteScalarAsync<int>(insertHeadSql, new {
                    AccountCode = request.AccountCode.Trim(),
                    OrderDate = request.OrderDate,
                    TotalCostExcl = totalCostExcl,
                    TotalCostVat = totalCostVat,
                    TotalCostIncl = totalCostIncl,
                    SiteCode = request.SiteCode > 0 ? request.SiteCode : 1,
                    Remarks = request.Remarks ?? "",
                    DocketNo = request.DocketNo ?? "",
                    RefNo = request.RefNo ?? "",
                    Approved = approvedStatus,
                    ApprovedBy = approvedBy,
                    ApprovedDate = approvedDate,
                    QuotationId = request.QuotationId
                }, transaction: tx);

                // Update the linked quotation to 'ORDERED' and set order number
                if (request.QuotationId.HasValue)
                {
                    // This runs after the header insert because it needs the new order number. It
                    // releases the link check for future requests only when the transaction
                    // commits.
                    await connection.ExecuteAsync(@"
                        UPDATE jobcard_quotations
                        SET status = 'ORDERED',
                            linked_order_no = @OrderNo
                        WHERE id = @QuotationId;",
                        new { OrderNo = orderNo, QuotationId = request.QuotationId.Value }, transaction: tx);
                }

                // 2. Insert Details
                // Some hosts enable sql_generate_invisible_primary_key,
                // which adds a GENERATED invisible PK that can't be inserted directly.
                // Skip it so the column is auto-generated.
                var poGenCols = (await connection.QueryAsync<string>(@"SELECT COLUMN_NAME 
                      FROM information_schema.COLUMNS 
                      WHERE TABLE_SCHEMA = DATABASE() 
                        AND TABLE_NAME = 'purchorderdetail' 
                        AND EXTRA LIKE '%GENERATED%'",
                    transaction: tx)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                // The column order here fixes the order of the VALUES placeholders. Each column
                // becomes a parameter with the same name.
                var poCols = new List<string> {
                    "ORDERNO", "STOCKITEM", "STOCKCODE", "STOCKDESCRIPTION",
                    "STOCKQTY", "STOCKUNITPRICE", "VATITEM", "VATPERC"
                };
                // A totals column reported as generated is left out of the insert, so the database
                // computes it instead of receiving a value.
                if (!poGenCols.Contains("TOTALEXCL")) poCols.Add("TOTALEXCL");
                if (!poGenCols.Contains("TOTALVAT"))  poCols.Add("TOTALVAT");
                if (!poGenCols.Contains("TOTALINCL")) poCols.Add("TOTALINCL");
                poCols.AddRange(new[] { "WAREHOUSENO", "DELQTY", "COMPLETED", "category", "reason", "costdescription" });
                string insertColsList = string.Join(", ", poCols);
                string insertValsList = string.Join(", ", poCols.Select(c => "@" + c));
                string insertLineSql = $"INSERT INTO purchorderdetail ({insertColsList}) VALUES ({insertValsList});";

                // Rows are inserted one at a time with a shared SQL text. Zero lines still produce
                // a header with zero totals.
                foreach (var item in request.Lines)
                {
                    decimal lineExcl = Math.Round(item.StockQty * item.StockUnitPrice, 2);
                    decimal lineVat  = item.VatItem == "Y" ? Math.Round(lineExcl * (item.VatPerc / 100m), 2) : 0m;
                    decimal lineIncl = lineExcl + lineVat;

                    var p = new DynamicParameters();
                    p.Add("OrderNo", orderNo);
                    p.Add("StockItem", item.StockItem ?? "N");
                    p.Add("StockCode", item.StockCode ?? "");
                    p.Add("StockDescription", item.StockDescription ?? "");
                    p.Add("StockQty", item.StockQty);
                    p.Add("StockUnitPrice", item.StockUnitPrice);
                    p.Add("VatItem", item.VatItem ?? "Y");
                    p.Add("VatPerc", item.VatPerc);
                    // Parameters for totals are added only under the same condition that put their
                    // column in the insert, which keeps the parameter set aligned with the column
                    // list.
                    if (!poGenCols.Contains("TOTALEXCL")) p.Add("TotalExcl", lineExcl);
                    if (!poGenCols.Contains("TOTALVAT"))  p.Add("TotalVat", lineVat);
                    if (!poGenCols.Contains("TOTALINCL")) p.Add("TotalIncl", lineIncl);
                    p.Add("WarehouseNo", item.WarehouseNo > 0 ? item.WarehouseNo : 1);
                    // New lines start with nothing delivered and not completed.
                    p.Add("DELQTY", 0.00m);
                    p.Add("COMPLETED", "N");
                    p.Add("Category", item.Category);
                    p.Add("Reason", item.Reason ?? "");
                    p.Add("CostDescription", item.CostDescription);

                    await connection.ExecuteAsync(insertLineSql, p, transaction: tx);
                }

                // The commit is the only point where the order, its lines and the quotation link
                // become visible together.
                tx.Commit();

                // The message has three cases: auto-approved, waiting for approval while the flow
                // is on, or plain creation when the flow is off.
                return Ok(new {
                    PurchaseOrderNo = orderNo,
                    ApprovedStatus  = approvedStatus,
                    AutoApproved    = autoApproved,
                    ApprovalFlowActive = orderApprovalActive,
                    UserLimit       = userLimit,
                    TotalCostIncl   = totalCostIncl,
                    Message         = autoApproved
                        ? $"Purchase Order #{orderNo} created and automatically approved (within budget limit)."
                        : orderApprovalActive ? $"Purchase Order #{orderNo} created, pending manager approval." : $"Purchase Order #{orderNo} created."
                });
            }
            catch (Exception ex)
            {
                // Any exception, including failures in settings lookup or line inserts, undoes all
                // writes. The database error text is returned to the caller in details.
                tx.Rollback();
                return StatusCode(500, new { error = "Failed to create Purchase Order", details = ex.Message });
            }
        }
    }
}
