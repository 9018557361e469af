// Services/BulkFuelService.CompanyProfile.cs
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Services;

public partial class BulkFuelService : IBulkFuelService
{
    /// <summary>
    /// Formats with a space between thousands and two decimals, so 1234567.5 formatted with "N"
    /// gives "1 234 567.50".
    /// </summary>
    private static readonly NumberFormatInfo ZaCurrencyFormat = new()
    {
        NumberGroupSeparator = " ",
        NumberDecimalSeparator = ".",
        NumberDecimalDigits = 2
    };

    /// <summary>
    /// Same grouping as the currency format but with three decimals, so 1234.5 formatted with "N"
    /// gives "1 234.500".
    /// </summary>
    private static readonly NumberFormatInfo ZaLiterFormat = new()
    {
        NumberGroupSeparator = " ",
        NumberDecimalSeparator = ".",
        NumberDecimalDigits = 3
    };

    /// <summary>
    /// Runs on the caller's connection and optional transaction and returns a default-filled
    /// profile rather than throwing when the row is missing or the query fails.
    /// </summary>
    private async Task<BulkFuelCompanyProfileDto> GetCompanyProfileAsync(IDbConnection conn, IDbTransaction? tran)
    {
        var dto = new BulkFuelCompanyProfileDto();
        try
        {
            // Prefers the row with COMPANYCODE 1, otherwise takes the lowest code, so exactly one
            // row or none comes back.
            var company = await conn.QueryFirstOrDefaultAsync<CompanyInfo>(
                "SELECT * FROM companyinfo ORDER BY CASE WHEN COMPANYCODE = 1 THEN 0 ELSE 1 END, COMPANYCODE ASC LIMIT 1",
                null,
                tran);

            if (company != null)
            {
                dto.CompanyCode = company.COMPANYCODE;
                // Each text field is trimmed and a null column becomes an empty string.
                dto.CompanyName = company.COMPANYNAME?.Trim() ?? "";
                dto.Address1 = company.ADDRESS1?.Trim() ?? "";
                dto.Address2 = company.ADDRESS2?.Trim() ?? "";
                dto.Address3 = company.ADDRESS3?.Trim() ?? "";
                dto.Address4 = company.ADDRESS4?.Trim() ?? "";
                dto.AddressCode = company.ADDRESSCODE?.Trim() ?? "";
                dto.PostalAddress1 = company.POSTALADDRESS1?.Trim() ?? "";
                dto.PostalAddress2 = company.POSTALADDRESS2?.Trim() ?? "";
                dto.PostalAddress3 = company.POSTALADDRESS3?.Trim() ?? "";
                dto.PostalAddress4 = company.POSTALADDRESS4?.Trim() ?? "";
                dto.PostalCode = company.POSTALCODE?.Trim() ?? "";
                dto.CompanyTel = company.COMPANYTEL?.Trim() ?? "";
                dto.CompanyFax = company.COMPANYFAX?.Trim() ?? "";
                dto.CompanyReg = company.COMPANYREG?.Trim() ?? "";
                dto.CompanyVat = company.COMPANYVAT?.Trim() ?? "";
                // Uses compemail unless it is null or whitespace, then falls back to emailaddress.
                dto.CompEmail = (!string.IsNullOrWhiteSpace(company.compemail)
                    ? company.compemail
                    : company.emailaddress)?.Trim() ?? "";
                // A null or empty logo leaves LogoBase64 unset, and any stored bytes are labelled
                // image/png in the data URI.
                if (company.logo is { Length: > 0 })
                    dto.LogoBase64 = "data:image/png;base64," + Convert.ToBase64String(company.logo);
            }
        }
        catch (Exception ex)
        {
            // The exception is only logged at debug level, and whatever fields were already set
            // are still returned.
            _logger.LogDebug(ex, "Could not load companyinfo for Bulk Fuel.");
        }
        return dto;
    }
}
