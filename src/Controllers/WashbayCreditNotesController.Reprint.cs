/*
 * Builds the read-only data needed to reprint one credit note, looked up by transaction number and
 * account, and returns it as a single JSON object. On one connection it runs four queries in
 * order: the summed header, the individual lines, the customer's details and the issuing company's
 * details. A missing header stops the request with 404 before the other queries run. A failed
 * company lookup is swallowed and yields a null tenant block, while any other failure becomes a
 * 500. The dynamic Dapper rows are copied into anonymous objects so the JSON field names and types
 * are fixed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbayCreditNotesController : ControllerBase
{
    // ============================================================
    // PRINT RUN HELPERS
    // GET /reprint  → read-only, never modifies data
    // ============================================================

    [HttpGet("{tranNo}/reprint")]
    public async Task<IActionResult> GetReprintData(
        [FromRoute] string  tranNo,
        [FromQuery] string? account,
        [FromQuery] int     selectionType = 0)
    {
        // The account query parameter is nullable, so this check also protects the later
        // account.Trim() calls. Whitespace-only values are rejected as well.
        if (string.IsNullOrWhiteSpace(tranNo) || string.IsNullOrWhiteSpace(account))
        {
            // This 400 is returned before any database connection is opened.
            return BadRequest(new { error = "Credit Note number and Account code are required." });
        }

        // Any exception from the header, lines or customer queries, or from shaping the response,
        // is caught by the outer handler and becomes a 500.
        try
        {
            // The using declaration disposes the connection when the method exits, including on
            // the 404 and 500 paths. Any selectionType other than 1, such as 0, 2, 5 or -1, maps
            // to DC below.
            using var connection = _dbConnectionFactory.CreateConnection();

            // Map selectionType: 1 = CC, 0 or 2 = DC
            string tranType = selectionType == 1 ? "CC" : "DC";

            // QUERY 1: Header
            var header = await connection.QueryFirstOrDefaultAsync(@"
                    SELECT 
                        a.tranno AS TranNo, 
                        a.trandate AS TranDate, 
                        a.tranperiod AS TranPeriod, 
                        a.account AS Account, 
                        a.trantype AS TranType, 
                        a.systemtype AS SystemType, 
                        COALESCE(a.reason, '') AS Reason, 
                        COALESCE(a.reason2, '') AS Reason2, 
                        COALESCE(w.slnname, a.tranuser, '') AS UserName,
                        COALESCE(SUM(CASE WHEN a.trantype = 'CC' THEN a.debitamount ELSE a.creditamount END), 0.00) AS TotalIncl, 
                        COALESCE(SUM(a.vatamount), 0.00) AS TotalVat, 
                        COALESCE(SUM(a.subtotal), 0.00) AS TotalExcl 
                    FROM audittrans a
                    LEFT OUTER JOIN workemail w ON w.slncode = a.tranuser
                    WHERE a.systemtype = 7
                      AND a.account = @Account
                      AND a.tranno = @TranNo
                      AND a.trantype = @TranType
                    GROUP BY a.account, a.tranno, a.trandate, a.tranperiod, a.reason, a.reason2, a.systemtype, a.trantype, COALESCE(w.slnname, a.tranuser, '');",
                new { 
                    Account = account.Trim(), 
                    TranNo = tranNo.Trim(), 
                    TranType = tranType 
                });

            // The header query sums every matching audittrans row into one group, so no matching
            // rows means no row and a null here. For CC the debit amounts are summed, otherwise
            // the credit amounts. For example, two CC rows with debits of 100 and 50 give a
            // TotalIncl of 150.
            if (header == null)
            {
                // The message repeats the raw, untrimmed route and query values rather than the
                // trimmed ones used in the query.
                return NotFound(new { error = $"Credit Note #{tranNo} for account {account} was not found." });
            }

            // QUERY 2: Lines
            var linesQuery = await connection.QueryAsync(@"
                    SELECT 
                        a.autono AS AutoNo,
                        a.tranno AS TranNo,
                        a.linkedinvno AS LinkedInvNo,
                        a.loaddieselorder AS OrderNo,
                        a.qty AS Qty,
                        a.unitprice AS UnitPrice,
                        COALESCE(CASE WHEN a.trantype = 'CC' THEN a.debitamount ELSE a.creditamount END, 0.00) AS TotalIncl,
                        COALESCE(a.subtotal, 0.00) AS TotalExcl,
                        COALESCE(a.vatamount, 0.00) AS VatAmount,
                        COALESCE(a.reason, '') AS Reason,
                        COALESCE(a.reason2, '') AS Reason2,
                        COALESCE(wt.horseregno, '') AS HorseRegNo,
                        COALESCE(wt.fleetno, '') AS FleetNo,
                        COALESCE(wt.docket, '') AS Docket,
                        COALESCE(wt.orderdate, a.trandate) AS OrderDate
                    FROM audittrans a
                    LEFT JOIN washbaytrans wt ON wt.orderno = a.loaddieselorder
                    WHERE a.systemtype = 7
                      AND a.account = @Account
                      AND a.tranno = @TranNo
                      AND a.trantype = @TranType
                    ORDER BY a.linkedinvno ASC, a.autono ASC;",
                new { 
                    Account = account.Trim(), 
                    TranNo = tranNo.Trim(), 
                    TranType = tranType 
                });

            // The lines are materialised once and sent as printData without reshaping, so the JSON
            // keys are the SQL aliases. They are ordered by linked invoice number, then autono.
            // Because of the LEFT JOIN, a line with no washbay order keeps empty horse, fleet and
            // docket values, and OrderDate falls back to the transaction date.
            var lines = linesQuery.ToList();

            // QUERY 3: Company info
            var entity = await connection.QueryFirstOrDefaultAsync(
                @"
                    SELECT 
                        CRNumber, 
                        CRName, 
                        COALESCE(CRE_VAT_NO, '') AS VatNumber, 
                        COALESCE(CRE_TEL_NO1, '') AS Tel, 
                        COALESCE(CRE_FAX_NO, '') AS Fax, 
                        COALESCE((SELECT MAILADDRESS FROM subsemail WHERE SUBCODE = CRNumber LIMIT 1), '') AS Email, 
                        COALESCE(CRE_ADDRESS_NO1, '') AS Address1, 
                        COALESCE(CRE_ADDRESS_NO2, '') AS Address2, 
                        COALESCE(CRE_ADDRESS_NO3, '') AS Address3, 
                        COALESCE(CRE_POSTAL_CODE, CRE_ADDRESS_CODE, '') AS PostalCode
                    FROM subgeneralinfo
                    WHERE CRNumber = @Account
                    LIMIT 1;",
                new { Account = account.Trim() });

            // QUERY 4: Tenant company info (SELLER / SENDER block — top-right of the invoice)
            // Single-company system: take the first row from companyinfo.
            // Logo is now LONGBLOB (raw bytes); convert to a base64 data URI so the
            // existing frontend <img src=...> code keeps working without changes.
            dynamic? company = null;
            // Declared outside the inner try so that a logo failure still leaves the variable
            // readable when the tenant object is built.
            string? logoBase64 = null;
            // If this query throws, company stays null and the tenant block in the response is
            // null.
            try
            {
                // The query has no parameters or ordering, so LIMIT 1 returns whichever
                // companyinfo row the database yields first.
                company = await connection.QueryFirstOrDefaultAsync(
                    @"
                        SELECT 
                            COMPANYNAME AS CompanyName,
                            COMPANYREG AS RegNo,
                            COMPANYVAT AS VatNo,
                            ADDRESS1 AS Address1,
                            ADDRESS2 AS Address2,
                            ADDRESSCODE AS PostalCode,
                            COMPANYTEL AS Tel,
                            COMPANYFAX AS Fax,
                            compemail AS Email,
                            BANKDETAILS1 AS BankName,
                            BANKDETAILS2 AS AccountNo,
                            BANKDETAILS3 AS BranchCode,
                            logo AS Logo
                        FROM companyinfo 
                        LIMIT 1;");

                // Dapper rows implement IDictionary<string, object?>, so the Logo
                // column can be probed directly.
                if (company is IDictionary<string, object?> companyDict &&
                    companyDict.TryGetValue("Logo", out object? logoValue))
                {
                    // Only a non-empty byte array is used. A null column, an empty blob or a value
                    // of any other type falls through to the file fallback. The data URI is always
                    // labelled image/png.
                    if (logoValue is byte[] logoBytes && logoBytes.Length > 0)
                    {
                        // Logo stored as raw bytes (LONGBLOB)
                        logoBase64 = "data:image/png;base64," + Convert.ToBase64String(logoBytes);
                    }
                }

                // Fallback: if no logo from DB, use the ST-S icon from wwwroot
                if (string.IsNullOrWhiteSpace(logoBase64))
                {
                    // Failures while checking or reading the files are swallowed, which leaves
                    // logoBase64 null.
                    try
                    {
                        // The candidates are checked under both the application base directory and
                        // the current working directory, because the two can differ depending on
                        // how the host starts. The named logo file is tried before the icon.
                        var logoPaths = new[]
                        {
                            System.IO.Path.Combine(AppContext.BaseDirectory, "wwwroot", "talnomex-logo.png"),
                            System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "talnomex-logo.png"),
                            System.IO.Path.Combine(AppContext.BaseDirectory, "wwwroot", "ST-S_Icon.png"),
                            System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "ST-S_Icon.png")
                        };
                        // The candidates are checked in array order, so the first existing file
                        // wins.
                        foreach (var lp in logoPaths)
                        {
                            // Only existence is checked here. A file that exists but cannot be
                            // read throws and is absorbed by the surrounding catch.
                            if (System.IO.File.Exists(lp))
                            {
                                // The whole file is read and encoded on every request; nothing is
                                // cached.
                                logoBase64 = "data:image/png;base64," + Convert.ToBase64String(System.IO.File.ReadAllBytes(lp));
                                // Stops at the first hit, so later candidates are never read.
                                break;
                            }
                        }
                    }
                    catch { /* silent */ }
                }
            }
            catch
            {
                // Company info is optional for print data — silently ignore query failures
                // so a missing/misconfigured table doesn't break the whole print flow.
            }

            // The dynamic header fields are converted into fixed types. A null TranPeriod becomes
            // 0 and null totals become 0m. TranDate is formatted as yyyy-MM-dd, and the cast
            // assumes the driver returns a DateTime. SelectionType echoes the request value, not
            // the mapped CC/DC code.
            var headerClientSafe = new
            {
                TranNo        = (string?)header.TranNo,
                TranDate      = header.TranDate != null ? ((DateTime)header.TranDate).ToString("yyyy-MM-dd") : null,
                TranPeriod    = Convert.ToInt32(header.TranPeriod ?? 0),
                Account       = (string?)header.Account,
                TranType      = (string?)header.TranType,
                SelectionType = selectionType,
                Reason        = (string?)header.Reason,
                Reason2       = (string?)header.Reason2,
                UserName      = (string?)header.UserName,
                TotalIncl     = Convert.ToDecimal(header.TotalIncl ?? 0),
                TotalVat      = Convert.ToDecimal(header.TotalVat  ?? 0),
                TotalExcl     = Convert.ToDecimal(header.TotalExcl ?? 0)
            };

            // A missing subgeneralinfo row gives a null entity block rather than an error. The
            // email comes from the first subsemail row for the account, and the postal code falls
            // back from CRE_POSTAL_CODE to CRE_ADDRESS_CODE. Fax is selected by the query but not
            // copied into this object.
            var entityClientSafe = entity == null ? null : new
            {
                CRNumber    = (string?)entity.CRNumber,
                CRName      = (string?)entity.CRName,
                VatNumber   = (string?)entity.VatNumber,
                Tel         = (string?)entity.Tel,
                Email       = (string?)entity.Email,
                Address1    = (string?)entity.Address1,
                Address2    = (string?)entity.Address2,
                Address3    = (string?)entity.Address3,
                PostalCode  = (string?)entity.PostalCode
            };

            // LogoBase64 and LogoUrl hold the same data URI, or both are null when neither the
            // database nor the files supplied a logo.
            var tenantClientSafe = company == null ? null : new
            {
                CompanyName = (string?)company.CompanyName,
                RegNo       = (string?)company.RegNo,
                VatNo       = (string?)company.VatNo,
                Address1    = (string?)company.Address1,
                Address2    = (string?)company.Address2,
                PostalCode  = (string?)company.PostalCode,
                Tel         = (string?)company.Tel,
                Email       = (string?)company.Email,
                BankName    = (string?)company.BankName,
                AccountNo   = (string?)company.AccountNo,
                BranchCode  = (string?)company.BranchCode,
                LogoBase64  = logoBase64,
                LogoUrl     = logoBase64
            };

            // No HTTP side effects — safe to call repeatedly for reprints
            return Ok(new
            {
                header        = headerClientSafe,
                entity        = entityClientSafe,
                tenant        = tenantClientSafe,
                printData     = lines
            });
        }
        catch (Exception ex)
        {
            // The exception message is returned in the response body alongside the fixed error
            // text.
            return StatusCode(500, new { error = "Failed to retrieve reprint data", message = ex.Message });
        }
    }

}
