/*
 * Serves receipt lookup and delivery endpoints, each opening its own MySQL connection from the
 * shared connection factory and querying with bound parameters. Search builds an optional set of
 * filters once, runs a count query and then a paged data query with the same filters, and returns
 * both the page and the paging totals. GetReceiptDetail loads one receipt header by id, then uses
 * that header's receipt number and terminal number to fetch its line items and payments. The
 * WhatsApp and email endpoints call GetReceiptHeader to choose a contact, then hand the send to
 * ReceiptDeliveryService and turn its result into an HTTP response.
 */
using System.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class CustomerReceiptsController : ControllerBase
{
    /// <summary>
    /// Paged receipt search. Each filter is optional: whitespace or missing text and missing
    /// numbers add no clause, so a request with no filters returns every receipt, newest first.
    /// </summary>
    [HttpGet("search")]
    public IActionResult Search(
        [FromQuery] string? outletId,
        [FromQuery] string? terminalNo,
        [FromQuery] string? receiptNo,
        [FromQuery] string? memberId,
        [FromQuery] string? memberName,
        [FromQuery] string? memberNo,
        [FromQuery] DateTime? fromDate,
        [FromQuery] DateTime? toDate,
        [FromQuery] decimal? fromAmount,
        [FromQuery] decimal? toAmount,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        // Only page is clamped; pageSize is used as given. Example: page 3 with pageSize 50 skips
        // 100 rows.
        if (page < 1) page = 1;
        var offset = (page - 1) * pageSize;
        var baseFilter = @"FROM customer_receipt cr";
        var joins = @"LEFT JOIN outlet o ON cr.outlet_id = o.outlet_id
LEFT JOIN terminal t ON cr.terminal_id = t.terminal_id";
        // Clause text and its parameter are added together, so every placeholder in whereString
        // has a matching value in parameters.
        var whereClauses = new List<string>();
        var parameters = new List<MySqlParameter>();

        if (!string.IsNullOrWhiteSpace(outletId))
        {
            whereClauses.Add("cr.outlet_id = @outletId");
            parameters.Add(new MySqlParameter("@outletId", outletId));
        }
        if (!string.IsNullOrWhiteSpace(terminalNo))
        {
            whereClauses.Add("t.terminal_no = @terminalNo");
            parameters.Add(new MySqlParameter("@terminalNo", terminalNo));
        }
        if (!string.IsNullOrWhiteSpace(receiptNo))
        {
            // Receipt number, member name and member number are substring matches: "123" is bound
            // as "%123%".
            whereClauses.Add("cr.customer_receipt_no LIKE @receiptNo");
            parameters.Add(new MySqlParameter("@receiptNo", $"%{receiptNo}%"));
        }
        if (!string.IsNullOrWhiteSpace(memberId))
        {
            whereClauses.Add("cr.member_id = @memberId");
            parameters.Add(new MySqlParameter("@memberId", memberId));
        }
        if (!string.IsNullOrWhiteSpace(memberName))
        {
            // Matches either the registered member's name or the name typed on the receipt, so
            // walk-in customers with no member row can still be found by name.
            whereClauses.Add("(mr.member_name LIKE @memberName OR cr.customer_name LIKE @memberName)");
            parameters.Add(new MySqlParameter("@memberName", $"%{memberName}%"));
        }
        if (!string.IsNullOrWhiteSpace(memberNo))
        {
            whereClauses.Add("mr.member_no LIKE @memberNo");
            parameters.Add(new MySqlParameter("@memberNo", $"%{memberNo}%"));
        }
        if (fromDate.HasValue)
        {
            whereClauses.Add("cr.receipt_date >= @fromDate");
            // Both date bounds use only the date part of the input. The lower bound starts at
            // midnight of fromDate.
            parameters.Add(new MySqlParameter("@fromDate", fromDate.Value.Date));
        }
        if (toDate.HasValue)
        {
            // Adding one day and using < makes toDate inclusive of its whole day: a receipt late
            // on that day passes, while one at midnight of the next day does not.
            whereClauses.Add("cr.receipt_date < DATE_ADD(@toDate, INTERVAL 1 DAY)");
            parameters.Add(new MySqlParameter("@toDate", toDate.Value.Date));
        }
        if (fromAmount.HasValue)
        {
            whereClauses.Add("cr.total_amount >= @fromAmount");
            parameters.Add(new MySqlParameter("@fromAmount", fromAmount.Value));
        }
        if (toAmount.HasValue)
        {
            whereClauses.Add("cr.total_amount <= @toAmount");
            parameters.Add(new MySqlParameter("@toAmount", toAmount.Value));
        }

        // Clauses are joined with AND, so every supplied filter must match.
        var whereString = whereClauses.Count > 0 ? " WHERE " + string.Join(" AND ", whereClauses) : "";
        var resultList = new List<object>();

        using var connection = (MySqlConnection)_dbConnectionFactory.CreateConnection();
        connection.Open();

        // The count query carries the same joins as the data query because the member and terminal
        // filters refer to the mr and t aliases; without them those filters would fail.
        var countSql = $@"
SELECT COUNT(*)
{baseFilter}
LEFT JOIN member_registration mr ON cr.member_id = mr.member_id
{joins}
{whereString}";
        using var countCmd = new MySqlCommand(countSql, connection) { CommandTimeout = 15 };
        foreach (var p in parameters) countCmd.Parameters.Add(p);
        // totalRows counts every matching row, not just the rows on the requested page.
        var totalRows = Convert.ToInt32(countCmd.ExecuteScalar());

        // The data query repeats the count query's filters and adds ordering plus LIMIT/OFFSET.
        var sql = $@"
SELECT 
    cr.customer_receipt_id,
    cr.customer_receipt_no,
    o.outlet_fullname,
    t.terminal_no,
    cr.receipt_date,
    cr.total_amount,
    cr.customer_mobileno,
    cr.customer_email,
    cr.transaction_mode,
    mr.member_name,
    mr.member_no,
    cr.member_id
{baseFilter}
LEFT JOIN member_registration mr ON cr.member_id = mr.member_id
LEFT JOIN outlet o ON cr.outlet_id = o.outlet_id
LEFT JOIN terminal t ON cr.terminal_id = t.terminal_id
{whereString}
ORDER BY cr.receipt_date DESC, cr.customer_receipt_id DESC
LIMIT @pageSize OFFSET @offset";

        // The filter parameters are bound again here, and the paging values are added only to this
        // command.
        using var cmd = new MySqlCommand(sql, connection) { CommandTimeout = 15 };
        foreach (var p in parameters) cmd.Parameters.Add(p);
        cmd.Parameters.Add(new MySqlParameter("@pageSize", pageSize));
        cmd.Parameters.Add(new MySqlParameter("@offset", offset));

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Nullable columns are checked by name but read by position, so the SELECT list order
            // must stay in step with these ordinals.
            resultList.Add(new
            {
                customer_receipt_id = reader.GetString(0),
                customer_receipt_no = reader.GetString(1),
                outlet_name = reader["outlet_fullname"] == DBNull.Value ? null : reader.GetString(2),
                terminal_no = reader["terminal_no"] == DBNull.Value ? null : reader.GetString(3),
                receipt_date = reader.GetDateTime(4),
                total_amount = reader.GetDecimal(5),
                mobile_no = reader["customer_mobileno"] == DBNull.Value ? null : reader.GetString(6),
                email = reader["customer_email"] == DBNull.Value ? null : reader.GetString(7),
                transaction_mode = reader["transaction_mode"] == DBNull.Value ? null : reader.GetString(8),
                member_name = reader["member_name"] == DBNull.Value ? null : reader.GetString(9),
                member_code = reader["member_no"] == DBNull.Value ? null : reader.GetString(10),
                member_id = reader["member_id"] == DBNull.Value ? null : reader.GetString(11)
            });
        }

        return Ok(new
        {
            totalRows,
            page,
            pageSize,
            totalPages = (int)Math.Ceiling((double)totalRows / pageSize),
            data = resultList
        });
    }

    /// <summary>
    /// Runs three queries on one connection: the header by id, then items and payments matched by
    /// receipt number and terminal number.
    /// </summary>
    [HttpGet("detail/{id}")]
    public IActionResult GetReceiptDetail(string id)
    {
        using var connection = (MySqlConnection)_dbConnectionFactory.CreateConnection();
        connection.Open();

        // The header stays empty when no row is found, and the NotFound check below relies on
        // that.
        var header = new Dictionary<string, object?>();

        // 1. Get Header
        var headerSql = @"
SELECT 
    cr.customer_receipt_id,
    cr.customer_receipt_no,
    o.outlet_fullname,
    t.terminal_no,
    cr.receipt_date,
    cr.total_amount,
    cr.customer_mobileno,
    cr.customer_email,
    cr.transaction_mode,
    cr.total_cash,
    cr.total_card,
    cr.total_voucher,
    cr.total_discount,
    mr.member_no,
    mr.member_name,
    cr.member_id
FROM customer_receipt cr
LEFT JOIN member_registration mr ON cr.member_id = mr.member_id
LEFT JOIN outlet o ON cr.outlet_id = o.outlet_id
LEFT JOIN terminal t ON cr.terminal_id = t.terminal_id
WHERE cr.customer_receipt_id = @id
LIMIT 1";

        // Each command and reader is disposed at the end of its block, so the reader is closed
        // before the next command runs on the same connection.
        using (var cmdHeader = new MySqlCommand(headerSql, connection) { CommandTimeout = 15 })
        {
            cmdHeader.Parameters.Add(new MySqlParameter("@id", id));
            using var readerH = cmdHeader.ExecuteReader();
            if (readerH.Read())
            {
                header["customer_receipt_id"] = readerH.GetString(0);
                header["customer_receipt_no"] = readerH.GetString(1);
                header["outlet_name"] = readerH["outlet_fullname"] == DBNull.Value ? null : readerH.GetString(2);
                header["terminal_no"] = readerH["terminal_no"] == DBNull.Value ? null : readerH.GetString(3);
                header["receipt_date"] = readerH.GetDateTime(4);
                header["total_amount"] = readerH.GetDecimal(5);
                header["mobile_no"] = readerH["customer_mobileno"] == DBNull.Value ? null : readerH.GetString(6);
                header["email"] = readerH["customer_email"] == DBNull.Value ? null : readerH.GetString(7);
                header["transaction_mode"] = readerH["transaction_mode"] == DBNull.Value ? null : readerH.GetString(8);
                // The payment totals are read without a DBNull check, so a NULL in these columns
                // makes the read throw.
                header["total_cash"] = readerH.GetDecimal(9);
                header["total_card"] = readerH.GetDecimal(10);
                header["total_voucher"] = readerH.GetDecimal(11);
                header["total_discount"] = readerH.GetDecimal(12);
                header["member_code"] = readerH["member_no"] == DBNull.Value ? null : readerH.GetString(13);
                header["member_name"] = readerH["member_name"] == DBNull.Value ? null : readerH.GetString(14);
                header["member_id"] = readerH["member_id"] == DBNull.Value ? null : readerH.GetString(15);
            }
        }

        // The presence of the id key is the only sign that the header query returned a row.
        if (!header.ContainsKey("customer_receipt_id"))
            return NotFound(new { message = "Receipt not found." });

        // Items and payments are tied to the receipt by number and terminal, not by receipt id, so
        // both values come from the header just read.
        string receiptNo = (string)header["customer_receipt_no"]!;
        string? terminalNo = (string?)header["terminal_no"];

        // 2. Get Items
        var items = new List<object>();
        var itemsSql = @"
SELECT 
    ci.customer_receipt_items_name,
    ci.qty,
    ci.sell_price,
    ci.total_amount
FROM customer_receipt_items ci
WHERE ci.customer_receipt_no = @receiptNo
  AND ci.terminal_no = @terminalNo
ORDER BY ci.customer_receipt_items_id ASC";

        // Items are returned in insertion order of their item id; quantity is read as a 32-bit
        // integer.
        using (var cmdItems = new MySqlCommand(itemsSql, connection) { CommandTimeout = 15 })
        {
            cmdItems.Parameters.Add(new MySqlParameter("@receiptNo", receiptNo));
            cmdItems.Parameters.Add(new MySqlParameter("@terminalNo", terminalNo));
            using var readerI = cmdItems.ExecuteReader();
            while (readerI.Read())
            {
                items.Add(new
                {
                    itemName = readerI.GetString(0),
                    quantity = readerI.GetInt32(1),
                    unitPrice = readerI.GetDecimal(2),
                    grossAmount = readerI.GetDecimal(3)
                });
            }
        }

        // 3. Get Payments
        var payments = new List<object>();
        var paySql = @"
SELECT 
    p.payment_type,
    p.card_no,
    p.voucher_no,
    p.payment_amount AS amount
FROM customer_receipt_payment p
WHERE p.customer_receipt_no = @receiptNo
  AND p.terminal_no = @terminalNo
ORDER BY p.customer_receipt_payment_id ASC";

        // Payments come back in payment id order. Payment type, card number and voucher number may
        // be null, but the amount is always read as a decimal.
        using (var cmdPay = new MySqlCommand(paySql, connection) { CommandTimeout = 15 })
        {
            cmdPay.Parameters.Add(new MySqlParameter("@receiptNo", receiptNo));
            cmdPay.Parameters.Add(new MySqlParameter("@terminalNo", terminalNo));
            using var readerP = cmdPay.ExecuteReader();
            while (readerP.Read())
            {
                payments.Add(new
                {
                    paymentMethod = readerP["payment_type"] == DBNull.Value ? null : readerP.GetString(0),
                    cardNo = readerP["card_no"] == DBNull.Value ? null : readerP.GetString(1),
                    voucherNo = readerP["voucher_no"] == DBNull.Value ? null : readerP.GetString(2),
                    amount = readerP.GetDecimal(3)
                });
            }
        }

        return Ok(new
        {
            header,
            items,
            payments
        });
    }

    /// <summary>
    /// Sends the receipt by WhatsApp to the first non-null number found, in this order: the
    /// receipt's customer mobile, the member's mobile, then the member's WhatsApp number.
    /// </summary>
    [HttpPost("{id}/whatsapp")]
    public async Task<IActionResult> SendWhatsApp(string id)
    {
        var header = GetReceiptHeader(id);
        if (!header.HasValue) return NotFound(new { message = "Receipt not found." });

        // ?? skips only nulls, so an empty customer number ends the chain, and the whitespace
        // check below then rejects the request.
        var mobile = header.Value.CustomerMobileNo
            ?? header.Value.MemberMobileNo
            ?? header.Value.MemberWhatsAppNo;

        if (string.IsNullOrWhiteSpace(mobile))
            return BadRequest(new { message = "No mobile number is available for this receipt." });

        // RequestAborted lets the send be cancelled if the client disconnects.
        var result = await ReceiptDeliveryService.SendWhatsAppReceiptAsync(mobile, header.Value.CustomerReceiptNo, id, true, HttpContext.RequestAborted);
        // The message id from the delivery result is returned on both success and failure, and the
        // failure response also carries the raw response body.
        return result.Success
            ? Ok(new { message = "Receipt sent through WhatsApp.", result.MessageId })
            : BadRequest(new { message = result.ErrorMessage ?? "WhatsApp send failed.", result.MessageId, result.ResponseBody });
    }

    /// <summary>
    /// Sends the receipt by email. The address is chosen in this order: the customer email, the
    /// member's email, then the member's WhatsApp email. Null-only fallback works the same way as
    /// in SendWhatsApp.
    /// </summary>
    [HttpPost("{id}/email")]
    public async Task<IActionResult> SendEmail(string id)
    {
        var header = GetReceiptHeader(id);
        if (!header.HasValue) return NotFound(new { message = "Receipt not found." });

        var email = header.Value.CustomerEmail ?? header.Value.MemberEmail ?? header.Value.MemberWhatsAppEmail;
        if (string.IsNullOrWhiteSpace(email))
            return BadRequest(new { message = "No email address is available for this receipt." });

        var result = await ReceiptDeliveryService.SendEmailReceiptAsync(email, header.Value.CustomerReceiptNo, id, true, HttpContext.RequestAborted);
        // Unlike the WhatsApp endpoint, this response carries only a message, with no delivery
        // details.
        return result.Success
            ? Ok(new { message = "Receipt sent through email." })
            : BadRequest(new { message = result.ErrorMessage ?? "Email send failed." });
    }

    /// <summary>
    /// Loads only the fields needed to choose a recipient. Returns null when no receipt has the
    /// given id, and the send endpoints turn that into NotFound.
    /// </summary>
    private ReceiptRecipient? GetReceiptHeader(string id)
    {
        using var connection = (MySqlConnection)_dbConnectionFactory.CreateConnection();
        connection.Open();

        const string sql = @"
SELECT cr.customer_receipt_no, cr.customer_mobileno, cr.customer_email,
       mr.mobile_no, mr.whatsapp_no, mr.email, mr.whatsapp_email
FROM customer_receipt cr
LEFT JOIN member_registration mr ON cr.member_id = mr.member_id
WHERE cr.customer_receipt_id = @id
LIMIT 1";

        using var command = new MySqlCommand(sql, connection) { CommandTimeout = 15 };
        command.Parameters.Add(new MySqlParameter("@id", id));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;

        // The receipt number is read without a DBNull check, while every contact field becomes
        // null when its column is DBNull.
        return new ReceiptRecipient(
            reader.GetString(0),
            reader["customer_mobileno"] == DBNull.Value ? null : reader.GetString(1),
            reader["customer_email"] == DBNull.Value ? null : reader.GetString(2),
            reader["mobile_no"] == DBNull.Value ? null : reader.GetString(3),
            reader["whatsapp_no"] == DBNull.Value ? null : reader.GetString(4),
            reader["email"] == DBNull.Value ? null : reader.GetString(5),
            reader["whatsapp_email"] == DBNull.Value ? null : reader.GetString(6));
    }

    /// <summary>
    /// Holds a receipt number plus two groups of contact details: those stored on the receipt and
    /// those from the joined member row, which are all null when the receipt has no member.
    /// </summary>
    private readonly record struct ReceiptRecipient(
        string CustomerReceiptNo,
        string? CustomerMobileNo,
        string? CustomerEmail,
        string? MemberMobileNo,
        string? MemberWhatsAppNo,
        string? MemberEmail,
        string? MemberWhatsAppEmail);
}
