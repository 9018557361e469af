/*
 * Works out which staff user is behind the current request and names the settings used for client
 * email recipients and amount formatting. Identity starts from the verified session claims stored
 * in HttpContext.Items. It is then refined through a workemail lookup that can replace the email
 * and supply a display name. Whatever still cannot be resolved falls back to the claim values.
 */
using System;
using System.Data;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Globalization;
using Dapper;
using FluentFTP;
using FluentFTP.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class LoadConfirmationsController : ControllerBase
{
    /// <summary>
    /// Never throws, because lookup errors are swallowed, so callers must handle an empty email.
    /// </summary>
    private async Task<(string userEmail, string userName)> ResolveLoggedInStaffUserForLoadconAsync(IDbConnection conn)
    {
        var userCode = string.Empty;
        var userEmail = string.Empty;
        var userName = string.Empty;
        try
        {
            // Claims count only when the item is really a SessionClaims.
            if (HttpContext?.Items != null && HttpContext.Items.TryGetValue("VerifiedSessionClaims", out var claimsObj)
                && claimsObj is SessionClaims claims)
            {
                userCode = (claims.UserCode ?? string.Empty).Trim();
                userEmail = (claims.Email ?? string.Empty).Trim();
            }

            if (!string.IsNullOrWhiteSpace(userCode) || !string.IsNullOrWhiteSpace(userEmail))
            {
                // The code is also compared against EMAIL because a user code may itself be an
                // email. Blank values are sent as null, and a null parameter matches no row.
                var workRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT SLNCODE, SLNNAME, EMAIL FROM workemail WHERE SLNCODE = @Code OR EMAIL = @Email OR EMAIL = @Code LIMIT 1;",
                    new { Code = string.IsNullOrWhiteSpace(userCode) ? null : userCode, Email = string.IsNullOrWhiteSpace(userEmail) ? null : userEmail });

                if (workRow != null)
                {
                    string emailFromWork = Convert.ToString(workRow.EMAIL ?? string.Empty).Trim();
                    string slnNameResolved = Convert.ToString(workRow.SLNNAME ?? string.Empty).Trim();
                    // A work address without '@' is ignored and the claim email is kept.
                    if (emailFromWork.Contains('@'))
                        userEmail = emailFromWork;
                    if (!string.IsNullOrWhiteSpace(slnNameResolved))
                        userName = slnNameResolved;
                    else
                        userName = userCode;
                }
            }
        }
        catch
        {
        }

        // Example: code "ab" with no matching row and a blank email gives email "" and name "ab".
        if (!userEmail.Contains('@'))
            userEmail = string.Empty;
        if (string.IsNullOrWhiteSpace(userName))
            userName = !string.IsNullOrWhiteSpace(userCode) ? userCode : userEmail;

        return (userEmail, userName);
    }
    /// <summary>
    /// Defaults describe a TO recipient marked as the default for invoices.
    /// </summary>
    private class LoadconClientEmailItem
    {
        public int Id { get; set; }
        public string DebCode { get; set; } = "";
        public string Email { get; set; } = "";
        public string? ContactName { get; set; }
        public string RoleLabel { get; set; } = "Invoices";
        public string RecipientType { get; set; } = "TO";
        public string IsDefaultInvoice { get; set; } = "Y";
    }

    /// <summary>
    /// With "N", 12345.5 formats as "12 345.50".
    /// </summary>
    private static readonly NumberFormatInfo SpaceGroupedFormat = new()
    {
        NumberGroupSeparator = " ",
        NumberDecimalSeparator = ".",
        NumberDecimalDigits = 2
    };

}
