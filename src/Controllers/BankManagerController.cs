/*
 * Exposes a cashbook reconciliation API under api/financial/bank-manager and hands every request
 * to the injected IBankManagerService. Each endpoint binds its query, route or body values, calls
 * one service method, and turns the result into an HTTP response. Single-row updates map a false
 * result to 404, posting and import map a failed result to 400, and batch and read endpoints
 * always answer 200. Every write except notes and delete first resolves a user name through
 * GetCurrentUser and passes it on. Small request classes at the end carry the defaults used when a
 * body omits a field.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// With ApiController, body parameters bind from JSON and invalid model state is answered with 400
/// before any action runs.
/// </summary>
[ApiController]
[Route("api/financial/bank-manager")]
public class BankManagerController : ControllerBase
{
    /// <summary>
    /// The only state the controller keeps; all data access and business rules sit behind this
    /// interface.
    /// </summary>
    private readonly IBankManagerService _bankService;

    public BankManagerController(IBankManagerService bankService)
    {
        _bankService = bankService;
    }

    /// <summary>
    /// Resolves the name recorded against a change, trying sources in a fixed order and stopping at
    /// the first non-blank value.
    /// </summary>
    private string GetCurrentUser()
    {
        // Prefer the authenticated identity; otherwise read from X-User-Code or X-User-Email header
        if (User?.Identity?.IsAuthenticated == true && !string.IsNullOrWhiteSpace(User.Identity.Name))
            return User.Identity.Name;
        // Only reached when there is no authenticated identity with a name. StringValues converts
        // to string for the blank check, and Trim means a header of "  ab12 " yields "ab12".
        if (Request.Headers.TryGetValue("X-User-Code", out var code) && !string.IsNullOrWhiteSpace(code))
            return code.ToString().Trim();
        // The email header is tried only when X-User-Code is absent or blank, so the code wins
        // when both are sent.
        if (Request.Headers.TryGetValue("X-User-Email", out var email) && !string.IsNullOrWhiteSpace(email))
            return email.ToString().Trim();
        // Reached when an authenticated identity has a blank name or when neither header has a
        // usable value. Returns that name if it is not null, else the literal "OPERATOR".
        return User?.Identity?.Name ?? "OPERATOR";
    }

    // ==================== CASHBOOK ====================

    /// <summary>Get transactions with filters and pagination</summary>
    [HttpGet("transactions")]
    public async Task<IActionResult> GetTransactions(
        [FromQuery] string? entryType = null,
        [FromQuery] string? marker = null,
        [FromQuery] string? status = null,
        [FromQuery] int? systemType = null,
        [FromQuery] string? search = null,
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        // Collects every filter into one object for the service. Unset filters stay null, and page
        // and pageSize go through as received with no range check here, defaulting to 1 and 50.
        var parms = new CashbookQueryParams
        {
            EntryType = entryType, Marker = marker, Status = status,
            SystemType = systemType, Search = search,
            FromDate = fromDate, ToDate = toDate,
            Page = page, PageSize = pageSize
        };
        var result = await _bankService.GetTransactionsAsync(parms);
        return Ok(result);
    }

    /// <summary>Get system types</summary>
    [HttpGet("system-types")]
    public async Task<IActionResult> GetSystemTypes()
    {
        var types = await _bankService.GetSystemTypesAsync();
        return Ok(types);
    }

    /// <summary>Account filter for cashbook</summary>
    [HttpGet("accounts")]
    public async Task<IActionResult> GetAccounts(
        [FromQuery] string? entryType = null,
        [FromQuery] string? search = null)
    {
        var accounts = await _bankService.GetAccountsAsync(entryType, search);
        return Ok(accounts);
    }

    /// <summary>Dashboard summary</summary>
    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary()
    {
        var summary = await _bankService.GetSummaryAsync();
        return Ok(summary);
    }

    /// <summary>Pull payments from Evolution</summary>
    [HttpPost("pull")]
    public async Task<IActionResult> PullPayments([FromBody] PullPaymentsRequest? request)
    {
        // request?.LookbackDays is null when the body is missing, and the lifted comparison is
        // then false, so the default applies. A body with 7 keeps 7, while 0, -5 or no body all
        // give 30.
        var lookback = request?.LookbackDays > 0 ? request.LookbackDays : 30;
        // Same rule as the lookback: only a positive batch size is kept, otherwise 100 is used.
        var batchSize = request?.BatchSize > 0 ? request.BatchSize : 100;
        var result = await _bankService.PullPaymentsFromEvolutionAsync(lookback, batchSize);
        return Ok(result);
    }

    /// <summary>Toggle reconciliation marker</summary>
    [HttpPut("transactions/{id}/marker")]
    public async Task<IActionResult> ToggleMarker(long id, [FromBody] ToggleMarkerRequest request)
    {
        var user = GetCurrentUser();
        var success = await _bankService.ToggleMarkerAsync(id, request.Marker, user);
        // The response echoes the requested marker, not a value read back from storage.
        return success ? Ok(new { success = true, id, marker = request.Marker }) : NotFound(new { error = $"Transaction #{id} not found." });
    }

    /// <summary>Batch toggle markers</summary>
    [HttpPost("transactions/batch-marker")]
    public async Task<IActionResult> BatchMarker([FromBody] BatchMarkerRequest request)
    {
        var user = GetCurrentUser();
        // The count returned by the service is passed through as affected. No check is made here
        // that Ids is non-empty.
        var affected = await _bankService.BatchUpdateMarkerAsync(request.Ids, request.Marker, user);
        return Ok(new { success = true, affected, marker = request.Marker });
    }

    /// <summary>Update transaction status</summary>
    [HttpPut("transactions/{id}/status")]
    public async Task<IActionResult> UpdateStatus(long id, [FromBody] UpdateStatusRequest request)
    {
        var user = GetCurrentUser();
        var success = await _bankService.UpdateStatusAsync(id, request.Status, user);
        // When the body omits status, the default from UpdateStatusRequest, "RECONCILED", is what
        // gets stored and echoed.
        return success ? Ok(new { success = true, id, status = request.Status }) : NotFound(new { error = $"Transaction #{id} not found." });
    }

    /// <summary>Batch update status</summary>
    [HttpPost("transactions/batch-status")]
    public async Task<IActionResult> BatchStatus([FromBody] BatchStatusRequest request)
    {
        var user = GetCurrentUser();
        var affected = await _bankService.BatchUpdateStatusAsync(request.Ids, request.Status, user);
        return Ok(new { success = true, affected, status = request.Status });
    }

    /// <summary>Set order/invoice allocation</summary>
    [HttpPut("transactions/{id}/allocation")]
    public async Task<IActionResult> UpdateAllocation(long id, [FromBody] UpdateAllocationRequest request)
    {
        var user = GetCurrentUser();
        var success = await _bankService.UpdateAllocationAsync(id, request.OrderNo, request.InvoiceNumber, user);
        return success ? Ok(new { success = true, id, orderNo = request.OrderNo, invoiceNumber = request.InvoiceNumber }) : NotFound(new { error = $"Transaction #{id} not found." });
    }

    /// <summary>Update GL account (Account Code + Account Name)</summary>
    [HttpPut("transactions/{id}/account")]
    public async Task<IActionResult> UpdateAccount(long id, [FromBody] UpdateAccountRequest request)
    {
        // The null-conditional covers a missing body. A null request makes the check true and
        // returns 400, so request is non-null from here on.
        if (string.IsNullOrWhiteSpace(request?.AccountCode))
            return BadRequest(new { error = "Account Code is required." });
        var user = GetCurrentUser();
        // AccountName may be null. Only the code is required.
        var success = await _bankService.UpdateAccountAsync(id, request.AccountCode, request.AccountName, user);
        return success ? Ok(new { success = true, id, accountCode = request.AccountCode, accountName = request.AccountName }) : NotFound(new { error = $"Transaction #{id} not found." });
    }

    /// <summary>Update SystemType</summary>
    [HttpPut("transactions/{id}/system-type")]
    public async Task<IActionResult> UpdateSystemType(long id, [FromBody] UpdateSystemTypeRequest request)
    {
        var user = GetCurrentUser();
        // A body without systemType binds the int default 0, and 0 is sent to the service.
        var success = await _bankService.UpdateSystemTypeAsync(id, request.SystemType, user);
        return success ? Ok(new { success = true, id, systemType = request.SystemType }) : NotFound(new { error = $"Transaction #{id} not found." });
    }

    /// <summary>Batch update SystemType</summary>
    [HttpPost("transactions/batch-system-type")]
    public async Task<IActionResult> BatchSystemType([FromBody] BatchSystemTypeRequest request)
    {
        var user = GetCurrentUser();
        var affected = await _bankService.BatchUpdateSystemTypeAsync(request.Ids, request.SystemType, user);
        return Ok(new { success = true, affected, systemType = request.SystemType });
    }

    /// <summary>Post transaction to unallocated</summary>
    [HttpPost("transactions/{id}/post-unallocated")]
    public async Task<IActionResult> PostToUnallocated(long id)
    {
        var user = GetCurrentUser();
        var result = await _bankService.PostToUnalltransAsync(id, user);
        // The same result object is the body of both outcomes, so callers read its details on
        // success or failure. Only its Success flag picks between 200 and 400.
        return result.Success ? Ok(result) : BadRequest(result);
    }

    /// <summary>Batch post to unallocated</summary>
    [HttpPost("transactions/batch-post-unallocated")]
    public async Task<IActionResult> BatchPostToUnallocated([FromBody] BatchPostRequest request)
    {
        var user = GetCurrentUser();
        var result = await _bankService.BatchPostToUnalltransAsync(request.Ids, user);
        // Always 200, whatever the batch result holds, so callers must inspect the returned
        // object.
        return Ok(result);
    }

    /// <summary>Update per-line notes</summary>
    [HttpPut("transactions/{id}/notes")]
    public async Task<IActionResult> UpdateNotes(long id, [FromBody] UpdateNotesRequest request)
    {
        // Unlike the other updates, no user is resolved or passed for notes.
        var success = await _bankService.UpdateNotesAsync(id, request.Notes);
        return success ? Ok(new { success = true, id, notes = request.Notes }) : NotFound(new { error = $"Transaction #{id} not found." });
    }

    /// <summary>Delete transaction</summary>
    [HttpDelete("transactions/{id}")]
    public async Task<IActionResult> DeleteTransaction(long id)
    {
        var success = await _bankService.DeleteTransactionAsync(id);
        return success ? Ok(new { success = true, id }) : NotFound(new { error = $"Transaction #{id} not found." });
    }

    // ==================== REMITTANCE / PAYMENT IMPORT ====================

    /// <summary>Search remittances</summary>
    [HttpGet("remittances")]
    public async Task<IActionResult> GetRemittances(
        [FromQuery] string? subcode = null,
        [FromQuery] string? search = null,
        [FromQuery] bool onlyUnpaid = false)
    {
        // onlyUnpaid defaults to false when the query omits it. subcode and search pass through as
        // given, including null.
        var list = await _bankService.GetRemittancesAsync(subcode, search, onlyUnpaid);
        return Ok(list);
    }

    /// <summary>Import payments from remittance</summary>
    [HttpPost("import-payments")]
    public async Task<IActionResult> ImportPayments([FromBody] ImportPaymentsRequest request)
    {
        var user = GetCurrentUser();
        var result = await _bankService.ImportPaymentsAsync(request, user);
        // As with single posting, the result's Success flag selects 200 or 400 and the result
        // itself is the body.
        return result.Success ? Ok(result) : BadRequest(result);
    }

    /// <summary>Link cashbook transaction with a remittance number + optionally mark paid</summary>
    [HttpPut("transactions/{id}/link-remittance")]
    public async Task<IActionResult> LinkRemittance(long id, [FromBody] LinkRemittanceRequest request)
    {
        var user = GetCurrentUser();
        // RemittanceNo may be null. MarkAsPaid is false unless the body sets it.
        var success = await _bankService.LinkRemittanceAsync(id, request.RemittanceNo, request.MarkAsPaid, user);
        return success ? Ok(new { success = true, id, remittanceNo = request.RemittanceNo }) : NotFound(new { error = $"Transaction #{id} not found." });
    }

    // ==================== REQUEST MODELS ====================

    public class PullPaymentsRequest
    {
        /// <summary>
        /// These initializers apply only when a body is sent without the field. PullPayments still
        /// replaces any non-positive value with the same defaults.
        /// </summary>
        public int LookbackDays { get; set; } = 30;
        public int BatchSize { get; set; } = 100;
    }
    /// <summary>
    /// A body without marker toggles to "Y".
    /// </summary>
    public class ToggleMarkerRequest { public string Marker { get; set; } = "Y"; }
    public class BatchMarkerRequest { public List<long> Ids { get; set; } = new(); public string Marker { get; set; } = "Y"; }
    /// <summary>
    /// The single-row default is "RECONCILED", while the batch default below is "IGNORED", so an
    /// omitted status means different things on the two endpoints.
    /// </summary>
    public class UpdateStatusRequest { public string Status { get; set; } = "RECONCILED"; }
    public class BatchStatusRequest { public List<long> Ids { get; set; } = new(); public string Status { get; set; } = "IGNORED"; }
    public class UpdateAllocationRequest { public string? OrderNo { get; set; } public string? InvoiceNumber { get; set; } }
    /// <summary>
    /// Defaults to empty, which UpdateAccount rejects with 400, so the field is required in
    /// practice.
    /// </summary>
    public class UpdateAccountRequest { public string AccountCode { get; set; } = ""; public string? AccountName { get; set; } }
    public class UpdateSystemTypeRequest { public int SystemType { get; set; } }
    public class BatchSystemTypeRequest { public List<long> Ids { get; set; } = new(); public int SystemType { get; set; } }
    public class BatchPostRequest { public List<long> Ids { get; set; } = new(); }
    public class UpdateNotesRequest { public string Notes { get; set; } = ""; }
    /// <summary>
    /// Nullable so a body can omit RemittanceNo, and the service then receives null.
    /// </summary>
    public class LinkRemittanceRequest { public int? RemittanceNo { get; set; } public bool MarkAsPaid { get; set; }
    }
}
