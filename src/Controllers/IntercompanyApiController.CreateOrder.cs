/*
 * Creates one washbay order line from a posted request. It validates the request, loads the active
 * wash forms for the port and event, and checks the port's VAT setup when no tag was scanned. It
 * then gathers any scanned-tag rows, prices the customer cards and inserts one order-details row
 * inside a transaction. After the commit it updates the metrics summary row and the scanned tags,
 * refreshes the dashboard snapshot and returns the resolved order name. All database work after
 * validation shares one MySQL connection opened on IntercompanyDb, and only the insert runs inside
 * the transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        /// <summary>
        /// Request body for create-order. Most int fields act as flags where zero means off, or as
        /// ids where zero means none. The four nullable decimals are optional totals; all four must
        /// be present for menuCarwashSyncSkipsVatExtrasLine to be true.
        /// </summary>
        public class CreateIntercompanyWashbayOrderRequestDto
        {
            /// <summary>
            /// Matched against wash_form.toPort and port_info.portId, and written as portTo on the
            /// order row.
            /// </summary>
            public int portTo { get; set; }
            /// <summary>
            /// Matched against wash_form.eventType and written as eventType.
            /// </summary>
            public int eventCenter { get; set; }
            /// <summary>
            /// Written as orderId and used to resolve the order name returned to the caller.
            /// </summary>
            public int orderSequence { get; set; }
            /// <summary>
            /// Any nonzero value means the exit capture was requested; the raw value is copied to
            /// exitCaptureSkipped on the nested row.
            /// </summary>
            public int exitCaptureOrder { get; set; }
            public int tagReader { get; set; }
            /// <summary>
            /// Id of a metrics_summary row; zero means no summary object is built and no summary
            /// update runs.
            /// </summary>
            public int metricsSummary { get; set; }
            /// <summary>
            /// Zero turns on the port VAT check and lets customerCardsAmount be priced from scanned
            /// tags.
            /// </summary>
            public int scannedTag { get; set; }
            public int extraTags { get; set; }
            public string customerNumber { get; set; }
            public string emailAddress { get; set; }
            public string customerName { get; set; }
            /// <summary>
            /// Expected to hold an integer wash type; it is parsed and compared with
            /// wash_form.WASHTYPE.
            /// </summary>
            public string carWashType { get; set; }
            public int numberOfWashes { get; set; }
            public decimal? totalCarWashOrderLine { get; set; }
            public decimal? totalAmountIncludingVAT { get; set; }
            public decimal? vatAmount { get; set; }
            /// <summary>
            /// First choice for the VAT divisor on the nested row, ahead of the store snapshot and
            /// the default of 25.
            /// </summary>
            public decimal? vatPercent { get; set; }
            public int createSubscription { get; set; }
            public int preAssignedVoucher { get; set; }
            public int chainMarkViaEventType { get; set; }
            public int emailCapture { get; set; }
        }

        /// <summary>
        /// Route is relative to the controller's base route.
        /// </summary>
        [HttpPost("create-order")]
        public async Task<IActionResult> CreateOrder([FromBody] CreateIntercompanyWashbayOrderRequestDto body)
        {
            // Any exception below, including database errors, becomes a 500 response rather than
            // propagating.
            try
            {
                // Validation runs before a connection is opened here, so a rejected request costs
                // no connection. Failure returns 400 with the validator's message.
                var validation = await MenuLabelsService.ValidateRequiredWashbayFormFieldsForCreateOrder(IntercompanyDb, body);
                if (!validation.ok)
                {
                    return BadRequest(new { success = false, error = validation.message });
                }

                // The connection is disposed when this block exits, including on every early
                // return below.
                using (var conn = new MySqlConnection(IntercompanyDb))
                {
                    await conn.OpenAsync();
                    // True only when all four optional totals were supplied; if any one is null it
                    // stays false.
                    bool menuCarwashSyncSkipsVatExtrasLine = body.totalAmountIncludingVAT != null
                                                             && body.vatAmount != null
                                                             && body.vatPercent != null
                                                             && body.totalCarWashOrderLine != null;
                    // Loads only active forms for this port and event, ordered by wash type; rows
                    // are dynamic, so later column access is resolved at run time.
                    var washForms = await conn.QueryAsync<dynamic>(
                        @"SELECT Id, WASHTYPE, total, price
                          FROM wash_form
                          WHERE toPort = @port AND eventType = @event AND active = 1
                          ORDER BY washType",
                        new { port = body.portTo, @event = body.eventCenter });

                    // Built only when a metrics summary id was given; otherwise summary is null
                    // and the later metrics_summary update is skipped.
                    var summary = body.metricsSummary != 0
                        ? new
                        {
                            id = body.metricsSummary,
                            currentOrderBarcode = (string)null,
                            customerNumber = body.customerNumber,
                            emailAddress = body.emailAddress,
                            customerName = body.customerName,
                            selectedCarWashType = body.carWashType,
                            quantity = body.numberOfWashes,
                            total_car_wash_order_line = body.totalCarWashOrderLine,
                            total_amount_including_vat = body.totalAmountIncludingVAT,
                            vat_amount = body.vatAmount,
                            vat_percent = body.vatPercent
                        }
                        : null;
                    // currentOrderBarcode is always null in the object above, so this yields an
                    // empty string whether or not a summary exists.
                    string summaryOrderBarcode = summary?.currentOrderBarcode == null ? "" : Convert.ToString(summary.currentOrderBarcode);

                    // Resolved before any writes; the name is only used in the success response.
                    var resolvedName = await MenuLabelsService.ResolveGoEpakOrderNameForMenuTriggerFulfillment(conn, body.orderSequence,
                        summaryOrderBarcode);
                    // The VAT check applies only when no tag was scanned.
                    if (body.scannedTag == 0)
                    {
                        // total counts the port's non-additional product rows; assignedVat counts
                        // those with a non-empty, non-null vat value.
                        var flow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            @"SELECT COUNT(*) AS total,
                                     SUM(CASE WHEN vat != '' AND vat IS NOT NULL THEN 1 ELSE 0 END) AS assignedVat
                              FROM port_info WHERE portId = @port AND isAdditonalProducts = 0",
                            new { port = body.portTo });
                        // Blocks only when the port has such rows and none carries VAT. A port
                        // with no rows at all passes. The refusal is a 200 response with success
                        // false, not a 400.
                        if (flow != null && Convert.ToInt32(flow.total) > 0 && Convert.ToInt32(flow.assignedVat) == 0)
                        {
                            return Ok(new
                            {
                                success = false,
                                error = "Need to assign a VAT product to this port and local for it to continue"
                            });
                        }
                    }

                    // Besides the rows, the result carries uidList and chainStoreId, which the
                    // scanned-tag update at the end needs.
                    var scannedCara = await MenuLabelsService.FetchScannedTagInformationRows(
                        conn, Db, body, summaryOrderBarcode);
                    // Materialized once so the repeated Count and FirstOrDefault calls below see
                    // the same rows.
                    var scannedTable = scannedCara.scannedTable.ToList();

                    string carWashType = body.carWashType ?? "";
                    // Captured once and reused for the date fields; time_of_reg calls DateTime.Now
                    // separately.
                    DateTime now = DateTime.Now;
                    // A non-numeric type becomes 0. For example, " 3 " parses to 3, while
                    // "premium" gives 0 and then matches a form whose WASHTYPE is 0 or null.
                    int washType = int.TryParse(carWashType.Trim(), out var parsedWashType) ? parsedWashType : 0;
                    // A null washForms result is treated as empty. The first matching form wins,
                    // in washType order.
                    var selectedForm = (washForms ?? Enumerable.Empty<dynamic>()).FirstOrDefault(r =>
                        Convert.ToInt32(r.WASHTYPE ?? 0) == washType);
                    // A missing form is reported as a 200 with success false, and nothing has been
                    // written yet.
                    if (selectedForm == null)
                    {
                        return Ok(new { success = false, error = $"No wash form configured for '{carWashType}'" });
                    }

                    // Department type is 1 when tags were scanned and 3 otherwise; only the value
                    // 1 changes anything below.
                    int departmentType = scannedTable.Count > 0 ? 1 : 3;
                    // The exempt line count depends only on the current time.
                    int exemptLineCount = MenuLabelsService.CountCwExemptLines(DateTime.Now);
                    var statusOfLine = "";
                    var exitCaptureFlag = body.exitCaptureOrder != 0 ? 1 : 0;
                    var voucherNumberText = "";
                    var voucher = await MenuLabelsService.BuildVoucherPayload(conn, body, summary);
                    var vatSnapshot = await MenuLabelsService.LoadShopifyStoreVatSnapshot(conn);

                    // Applies only with scanned tags and a nonzero exempt count. For example,
                    // price 50 and 2 exempt lines give 100, rounded through DecimalFormat and
                    // parsed back.
                    decimal exemptCustomerCardsAmount = exemptLineCount > 0 && departmentType == 1
                        ? decimal.Parse(MenuLabelsService.DecimalFormat(selectedForm.price * exemptLineCount))
                        : 0;
                    // When no tags were scanned the product is price times 0, so the amount is
                    // nonzero only when tags exist and scannedTag is 0. For example, 3 tags at
                    // price 50 give 150; with scannedTag nonzero the amount is 0.
                    decimal customerCardsAmount = scannedTable.Count == 0 || body.scannedTag == 0
                        ? decimal.Parse(MenuLabelsService.DecimalFormat(selectedForm.price * scannedTable.Count))
                        : 0;

                    // Each scanned tag contributes its first non-null identifier: inTag, then
                    // barcode, then barcode_uid, else the literal "unknown".
                    var cardList = new List<string>();
                    if (scannedTable.Count > 0)
                    {
                        foreach (var tag in scannedTable)
                            cardList.Add(tag.inTag ?? tag.barcode ?? tag.barcode_uid ?? "unknown");
                    }

                    // Stays 0 and is written as the row's extraTags.
                    int extraTagListCount = 0;

                    // Id for the new order-details row; the nested row below increments it.
                    var id2 = MenuLabelsService.NextShopifyOrderDetailsId();
                    var extraTagList = new List<int>();

                    string cardListText = string.Join(",", cardList);
                    decimal grandTotal = vatSnapshot.productPrice + customerCardsAmount;

                    // Status stored on the nested row.
                    statusOfLine = MenuLabelsService.PaymentConfirmedOrderDetailsStatus;

                    // The transaction below reads only the flat fields of this object. userUid
                    // prefers the first scanned tag's customer number, then the request's, then
                    // the fallback constant. The barcode gets a fresh GUID, so each call produces
                    // a distinct one.
                    var insertSummary = new
                    {
                        orderDetails_string = id2.ToString(),
                        orderDetails_number = id2,
                        products_string = vatSnapshot.productId.ToString(),
                        products_number = vatSnapshot.productId,
                        shopify_variant_id = vatSnapshot.variantId.ToString(),
                        shopify_variant_number = vatSnapshot.variantId,
                        sku = vatSnapshot.sku,
                        title = vatSnapshot.productType,
                        vendor = vatSnapshot.vendor,
                        product_type = "",
                        tags = vatSnapshot.productType,
                        barcode = "WASHBAY_" + Guid.NewGuid().ToString(),
                        isAdditonalProducts = 0,
                        addition_price = 0,
                        extraTags = extraTagListCount,
                        portTo = body.portTo,
                        userUid = scannedTable.FirstOrDefault()?.customerNumber
                                  ?? body.customerNumber
                                  ?? MenuLabelsService.WashbayCashoutFallbackCustomerNumber,
                        orderId = body.orderSequence,
                        cardList = cardListText,
                        cashout = 0,
                        active = 1,
                        asExtraProduct = 0,
                        eventType = body.eventCenter,
                        extraProductCost = 0,
                        VAT = 0,
                        exitCaptureSkipped = 0,
                        cashouted = 0,
                        time_of_reg = MenuLabelsService.FormatWashbayNowYmdHms(DateTime.Now),
                        line = customerCardsAmount,
                        date = now,
                        toPort = 0,
                        opertor = 0,
                        consumed = 1,
                        QRcode = "",
                        openkm_QRcode = "",
                        shopifyEndPointId = 0,
                        cartId = 0,
                        productOrderId = 0,
                        shopifyLineId = 0,
                        tag = 0,
                        img_name = "",
                        includeWashBayShopifyOrder = 0,
                        sync_with_fortnox = 0,
                        osc_post_id = 0,
                        reinitializeTagDone = 0,
                        exemptPrice = 0,
                        typeOfEntry = (int?)null,
                        isThereMorePersonInOrder = 0,
                        order_line_index = 0,
                        comment = "",
                        menuCarwashSyncSkipsVatExtrasLine = menuCarwashSyncSkipsVatExtrasLine,
                        orderDetailsRows = new[]
                        {
                            new
                            {
                                // Post-increment gives Id the current id2 and then raises id2 by
                                // one, so id2 - 1 below equals that same original value. For
                                // example, id2 500 gives Id 500 and orderDetails_number 500.
                                // Quantity is the exempt count when the exempt amount applies,
                                // else the tag count. The vat text is customerCardsAmount /
                                // percent / 100 in two decimals, so 150 at 25 gives "0.06".
                                Id = id2++,
                                orderDetails_number = id2 - 1,
                                products_number = vatSnapshot.productId,
                                shopify_variant_number = vatSnapshot.variantId,
                                userUid = "shopify",
                                orderId = body.orderSequence,
                                cardList = cardListText,
                                portTo = body.portTo,
                                exitCaptureSkipped = body.exitCaptureOrder,
                                toPort = 0,
                                cashout = 0,
                                quantity = exemptLineCount > 0 && departmentType == 1 ? exemptLineCount : scannedTable.Count(),
                                active = 1,
                                tag = body.tagReader,
                                consumed = 1,
                                eventType = body.eventCenter,
                                opertor = 0,
                                asExtraProduct = 0,
                                line = customerCardsAmount + exemptCustomerCardsAmount,
                                vat = string.Format("{0:F2}", customerCardsAmount / (body.vatPercent ?? vatSnapshot.vatPercent ?? 25) / 100),
                                total = customerCardsAmount,
                                date = now,
                                status = statusOfLine,
                                extraTagsList = extraTagList,
                                sku = "menu-added-customer-card",
                                title = vatSnapshot.productType,
                                vendor = vatSnapshot.vendor,
                                product_type = "",
                                tags = vatSnapshot.productType,
                                barcode = (string)null,
                                extraTags = 0,
                                isAdditonalProducts = 0,
                                addition_price = 0,
                                userUid_string = "shopify",
                                orderDetails_string = (id2 - 1).ToString(),
                                products_string = vatSnapshot.productId.ToString(),
                                shopify_variant_id = vatSnapshot.variantId.ToString(),
                                QRcode = "",
                                openkm_QRcode = "",
                                includeWashBayShopifyOrder = 0,
                                shopifyEndPointId = 0,
                                cartId = 0,
                                time_of_reg = MenuLabelsService.FormatWashbayNowYmdHms(DateTime.Now),
                                VAT = 0,
                                productOrderId = 0,
                                sync_with_fortnox = 0,
                                shopifyLineId = 0,
                                img_name = "",
                                osc_post_id = 0,
                                reinitializeTagDone = 0,
                                exemptPrice = 0,
                                isThereMorePersonInOrder = 0,
                                typeOfEntry = (int?)null,
                                order_line_index = 0,
                                comment = ""
                            }
                        }
                    };

                    // The transaction covers only the insert. If the insert throws, the
                    // transaction is disposed without a commit and the exception reaches the 500
                    // handler.
                    await using (var tx = await conn.BeginTransactionAsync())
                    {
                        // Parameters are copied field by field from the flat summary, with
                        // vendorRef sent as a database NULL. The command times out after 30
                        // seconds.
                        await conn.ExecuteAsync(
                            MenuLabelsService.ShopifyOrderDetailsInsertSql,
                            new
                            {
                                id = insertSummary.orderDetails_string,
                                orderDetails_number = insertSummary.orderDetails_number,
                                products_string = insertSummary.products_string,
                                products_number = insertSummary.products_number,
                                shopify_variant_id = insertSummary.shopify_variant_id,
                                shopify_variant_number = insertSummary.shopify_variant_number,
                                sku = insertSummary.sku,
                                title = insertSummary.title,
                                vendor = insertSummary.vendor,
                                product_type = insertSummary.product_type,
                                tags = insertSummary.tags,
                                barcode = insertSummary.barcode,
                                isAdditonalProducts = insertSummary.isAdditonalProducts,
                                addition_price = insertSummary.addition_price,
                                extraTags = insertSummary.extraTags,
                                portTo = insertSummary.portTo,
                                userUid = insertSummary.userUid,
                                orderId = insertSummary.orderId,
                                cardList = insertSummary.cardList,
                                cashout = insertSummary.cashout,
                                active = insertSummary.active,
                                asExtraProduct = insertSummary.asExtraProduct,
                                eventType = insertSummary.eventType,
                                extraProductCost = insertSummary.extraProductCost,
                                VAT = insertSummary.VAT,
                                exitCaptureSkipped = insertSummary.exitCaptureSkipped,
                                cashouted = insertSummary.cashouted,
                                time_of_reg = insertSummary.time_of_reg,
                                line = insertSummary.line,
                                date = insertSummary.date,
                                toPort = insertSummary.toPort,
                                opertor = insertSummary.opertor,
                                consumed = insertSummary.consumed,
                                QRcode = insertSummary.QRcode,
                                openkm_QRcode = insertSummary.openkm_QRcode,
                                shopifyEndPointId = insertSummary.shopifyEndPointId,
                                cartId = insertSummary.cartId,
                                productOrderId = insertSummary.productOrderId,
                                shopifyLineId = insertSummary.shopifyLineId,
                                tag = insertSummary.tag,
                                img_name = insertSummary.img_name,
                                includeWashBayShopifyOrder = insertSummary.includeWashBayShopifyOrder,
                                sync_with_fortnox = insertSummary.sync_with_fortnox,
                                osc_post_id = insertSummary.osc_post_id,
                                reinitializeTagDone = insertSummary.reinitializeTagDone,
                                exemptPrice = insertSummary.exemptPrice,
                                isThereMorePersonInOrder = insertSummary.isThereMorePersonInOrder,
                                order_line_index = insertSummary.order_line_index,
                                comment = insertSummary.comment,
                                vendorRef = DBNull.Value
                            },
                            transaction: tx,
                            commandTimeout: 30);

                        // The commit happens before the updates below, which run outside the
                        // transaction. If a later step fails, the inserted row remains, yet the
                        // caller receives a 500.
                        await tx.CommitAsync();
                    }

                    // Runs only when a metrics summary id was given. Request totals are written as
                    // given, so a null total sets its column to NULL.
                    if (summary != null)
                    {
                        // Timeout in seconds for the summary update.
                        const int TS_CREATE_ORDER_UPDATE_TIMEOUT = 10;
                        await conn.ExecuteAsync(
                            @"UPDATE metrics_summary SET
                                total_car_wash_order_line = @total_car_wash_order_line,
                                total_amount_including_vat = @total_amount_including_vat,
                                vat_amount = @vat_amount,
                                vat_percent = @vat_percent
                              WHERE Id = @id",
                            new
                            {
                                id = summary.id,
                                total_car_wash_order_line = body.totalCarWashOrderLine,
                                total_amount_including_vat = body.totalAmountIncludingVAT,
                                vat_amount = body.vatAmount,
                                vat_percent = body.vatPercent
                            },
                            commandTimeout: TS_CREATE_ORDER_UPDATE_TIMEOUT);
                    }

                    // The tag update runs only when scanned rows were found. It receives the uid
                    // list and chain store id from the earlier fetch, the empty barcode and the
                    // source label "ts-create-order".
                    if (scannedTable.Count > 0)
                    {
                        await MenuLabelsService.UpdateScannedTagsConcrete(
                            conn, Db, TagDb, scannedCara.uidList, scannedCara.chainStoreId, body,
                            summaryOrderBarcode, "ts-create-order");
                    }

                    // Refreshed after all writes, so the snapshot reflects the new row.
                    await TicketQueueDashboardJson.WriteDashboardSnapshotAsync(conn).ConfigureAwait(false);

                    // Success returns the resolved order name twice: as the label beside its
                    // extracted digits, and again as carWashOrderName.
                    return Ok(new
                    {
                        success = true,
                        orderDetailLine = new { digits = TicketsUtilityService.TryWashOrderDigits(resolvedName), label = resolvedName },
                        carWashOrderName = resolvedName
                    });
                }
            }
            catch (Exception e)
            {
                // The exception message is returned to the caller behind a fixed prefix.
                return StatusCode(500, new { success = false, error = "sq1_create_order:" + e.Message });
            }
        }
    }
}
