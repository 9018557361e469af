/*
 * Holds the injected database connection factory, document sequence, audit, logging and receipt
 * delivery services for an authenticated customer-receipts API controller. It also works out the
 * requesting user's code, capped at 25 characters.
 */
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Controllers;

// ─────────────────────────────────────────────────────────────────────────────
// CUSTOMER RECEIPTS CONTROLLER
// ─────────────────────────────────────────────────────────────────────────────

[ApiController]
[Route("api/customer-receipts")]
[Authorize]
public partial class CustomerReceiptsController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IDocumentSequenceService _docSeqService;
    private readonly IAuditService _auditService;
    private readonly ILogger<CustomerReceiptsController> _logger;
    private ReceiptDeliveryService ReceiptDeliveryService { get; }

    public CustomerReceiptsController(
        DbConnectionFactory dbConnectionFactory,
        IDocumentSequenceService docSeqService,
        IAuditService auditService,
        ILogger<CustomerReceiptsController> logger,
        ReceiptDeliveryService receiptDeliveryService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _docSeqService = docSeqService;
        _auditService = auditService;
        _logger = logger;
        ReceiptDeliveryService = receiptDeliveryService;
    }

    /// <summary>
    /// The X-User-Code header is used only when the identity name is null, empty or whitespace.
    /// Either source is cut to its first 25 characters, so a 30-character name yields 25.
    /// </summary>
    private string GetCurrentUserCode()
    {
        if (string.IsNullOrWhiteSpace(User?.Identity?.Name) && Request.Headers.TryGetValue("X-User-Code", out var headerValue)
            && !string.IsNullOrWhiteSpace(headerValue))
        {
            var trimmed = headerValue.ToString().Trim();
            return trimmed.Length <= 25 ? trimmed : trimmed[..25];
        }
        // A whitespace-only name is not null, so with no usable header it is returned as is, not
        // replaced by "OPERATOR".
        var name = User?.Identity?.Name ?? "OPERATOR";
        return name.Length <= 25 ? name : name[..25];
    }
}
