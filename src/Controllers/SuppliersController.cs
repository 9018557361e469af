/*
 * Provides the shared helpers of the suppliers API controller: finding who the caller is from the
 * verified session claims kept in HttpContext.Items, deciding whether that caller may approve
 * banking details, and mapping numeric supplier subtype and mail division codes to display names.
 * The database connection factory and audit service are injected once and kept for the
 * controller's other members. The banking check tests the staff role first, then the user code,
 * and only then reads a flag from the workemail table.
 */
using System.Security.Cryptography;
using System.Net.Mail;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Http.Features;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Validators;
using Dapper;
using System.Security.Claims;
using Talnomex.Dashboard.Backend.Contracts;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public partial class SuppliersController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;

    public SuppliersController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
    }

    private async Task<bool> CheckUserHasBankingApprovalAsync(System.Data.IDbConnection connection, string userCode)
    {
        var verifiedSessionClaims = HttpContext.Items["VerifiedSessionClaims"] as SessionClaims;
        // Hard security rule: customer/supplier sessions must never receive banking approval.
        if (verifiedSessionClaims == null || !string.Equals(verifiedSessionClaims.Role, "staff", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A blank code is denied here, and so is "SYSTEM", the fallback identity
        // GetCurrentUserCode returns when no usable claims exist.
        if (string.IsNullOrWhiteSpace(userCode) || string.Equals(userCode, "SYSTEM", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // SUPPORT always has banking approval.
        if (string.Equals(userCode, "SUPPORT", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            // The WHERE clause matches on SLNCODE or EMAIL because the user code may be an email
            // when the claims carry no code; LIMIT 1 picks a single row if several match.
            const string sql = @"
                    SELECT COALESCE(access_approve_banking_details, 0)
                    FROM workemail
                    WHERE SLNCODE = @UserCode OR EMAIL = @UserCode LIMIT 1";

            var result = await connection.ExecuteScalarAsync<int?>(sql, new { UserCode = userCode });
            // When no row matches, the result is null and becomes 0, so only a stored value of
            // exactly 1 grants approval.
            return result.GetValueOrDefault() == 1;
        }
        catch
        {
            // If the column does not exist or the query fails, deny approval.
            return false;
        }
    }

    /// <summary>
    /// Returns the claims' UserCode if present, else their Email, else "SYSTEM".
    /// </summary>
    private string GetCurrentUserCode()
    {
        if (HttpContext?.Items.TryGetValue("VerifiedSessionClaims", out var claimsObj) == true &&
            claimsObj is SessionClaims claims)
        {
            if (!string.IsNullOrWhiteSpace(claims.UserCode))
            {
                return claims.UserCode;
            }

            if (!string.IsNullOrWhiteSpace(claims.Email))
            {
                return claims.Email;
            }
        }

        return "SYSTEM";
    }

    private string GetCurrentUserName()
    {
        var claims = HttpContext.Items["VerifiedSessionClaims"] as SessionClaims;
        if (claims != null && !string.IsNullOrWhiteSpace(claims.UserCode))
        {
            return claims.UserCode;
        }

        // With no UserCode this yields the email or "SYSTEM".
        return GetCurrentUserCode();
    }

    private static string ResolveSubTypeName(int subtype)
    {
        // Unknown codes never throw; 7 yields "TYPE #7".
        return subtype switch
        {
            0 => "SUB-CONTRACTOR",
            2 => "MAINTENANCE SUPPLIER",
            1 => "DIESEL SUPPLIER",
            3 => "AI - ASSESSORS",
            4 => "COMMODITY SUPPLIER",
            _ => $"TYPE #{subtype}"
        };
    }

    private static string ResolveMailDivisionName(int mailType)
    {
        // An unmapped code such as 9 yields "Division #9".
        return mailType switch
        {
            1 => "All",
            2 => "Transport",
            3 => "Diesel",
            5 => "Wash Bay",
            6 => "Maintenance",
            4 => "Import Loadcons",
            _ => $"Division #{mailType}"
        };
    }
}
