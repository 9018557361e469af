/*
 * Resolves the code of the user making a request. The caller is read from verified session claims
 * on the HTTP context, then mapped to its SLNCODE in the workemail table. The result is capped at
 * 25 characters. Constructing the service also sets the process-wide QuestPDF license to
 * Community.
 */
using Talnomex.Dashboard.Backend.Database;
using System.Data;
using Dapper;
using FluentValidation;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;
using Talnomex.Dashboard.Backend.Models.Dtos;

namespace Talnomex.Dashboard.Backend.Services;

public partial class BulkFuelService : IBulkFuelService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IDieselInvoicingService _dieselInvoicingService;
    private readonly ISupplierInvoiceValidator _supplierInvoiceValidator;
    private readonly IAuditService _auditService;
    private readonly ILogger<BulkFuelService> _logger;

    public BulkFuelService(
        DbConnectionFactory dbConnectionFactory, 
        IDieselInvoicingService dieselInvoicingService,
        ISupplierInvoiceValidator supplierInvoiceValidator,
        IAuditService auditService,
        ILogger<BulkFuelService> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _dieselInvoicingService = dieselInvoicingService;
        _supplierInvoiceValidator = supplierInvoiceValidator;
        _auditService = auditService;
        _logger = logger;

        // Use the QuestPDF Community license
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Returns a non-blank UserCode first, then a non-blank Email, each trimmed. It returns SUPPORT
    /// when there is no context, no VerifiedSessionClaims item, an item of another type, or both
    /// fields blank.
    /// </summary>
    private string ResolveCallerUserCode(Microsoft.AspNetCore.Http.HttpContext httpContext)
    {
        if (httpContext?.Items.TryGetValue("VerifiedSessionClaims", out var claimsObj) == true
            && claimsObj is SessionClaims verifiedClaims)
        {
            if (!string.IsNullOrWhiteSpace(verifiedClaims.UserCode)) return verifiedClaims.UserCode.Trim();
            if (!string.IsNullOrWhiteSpace(verifiedClaims.Email)) return verifiedClaims.Email.Trim();
        }
        return "SUPPORT";
    }

    private async Task<string> ResolveDbUserCodeAsync(System.Data.IDbConnection conn, Microsoft.AspNetCore.Http.HttpContext httpContext, System.Data.IDbTransaction? tran = null)
    {
        string rawUser = ResolveCallerUserCode(httpContext);

        // Respect the database-wide canonical identity standard (SLNCODE)
        try
        {
            // Matching either column lets a caller known only by email resolve to its SLNCODE.
            // Passing tran keeps the lookup inside the caller's open transaction.
            var slnCode = await conn.ExecuteScalarAsync<string>(
                "SELECT SLNCODE FROM workemail WHERE SLNCODE = @U OR EMAIL = @U LIMIT 1",
                new { U = rawUser },
                transaction: tran);
            if (!string.IsNullOrWhiteSpace(slnCode))
            {
                var trimmedCode = slnCode.Trim();
                // For example, a 30-character code keeps its first 25 characters. A failed query
                // or no match falls through to the same cap on the raw value.
                return trimmedCode.Length > 25 ? trimmedCode.Substring(0, 25) : trimmedCode;
            }
        }
        catch { /* Fallback silently */ }

        return rawUser.Length > 25 ? rawUser.Substring(0, 25) : rawUser;
    }
}
