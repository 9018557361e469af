/*
 * Gathers everything needed to reprint a washbay order receipt in one GET call: the order row with
 * customer, depot and capturer details, its wash types with prices valid on the order date, its
 * trailers in position order, company details with a logo, and excl/VAT/incl totals. One
 * connection serves every query in sequence. The order must load first because its depot and order
 * date feed the wash-type price lookups, and a missing order stops at a 404. Company and logo
 * loading is best-effort, while any other failure becomes a 500 carrying the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbaysController : ControllerBase
{
    /// <summary>
    /// The int route constraint means a non-numeric order number never matches this action.
    /// </summary>
    [HttpGet("transactions/{orderNo:int}/reprint-data")]
    public async Task<IActionResult> GetReprintData(int orderNo)
    {
        try
        {
            // The connection is disposed when the method returns, after every query below has used
            // it.
            using var connection = this._dbConnectionFactory.CreateConnection();
            // Left joins keep the order even when customer, depot or capturer rows are missing.
            // Customer fields try the subscriber table first, then the client table, and name and
            // code finally fall back to the raw SUBCODE. Null flags and amounts get defaults here,
            // so the C# below mostly sees zeros or letters rather than nulls.
            // QueryFirstOrDefaultAsync yields null when no row has this order number.
            var order = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        wt.ORDERNO AS OrderNo,
                        wt.HORSEREGNO AS HorseRegNo,
                        wt.FLEETNO AS FleetNo,
                        wt.ORDERDATE AS OrderDate,
                        COALESCE(wt.MANUALTRAN, 'Y') AS ManualTran,
                        wt.DEPOTCODE AS DepotCode,
                        d.DEPOTNAME AS DepotName,
                        COALESCE(d.DEPOTCONTACTPERSONE, '') AS DepotContact,
                        COALESCE(d.DEPOTTEL, '') AS DepotTel,
                        COALESCE(d.DEPOTEMAIL, '') AS DepotEmail,
                        COALESCE(wt.DEPOTPRICE, 0) AS DepotPrice,
                        COALESCE(wt.AMOUNT, 0) AS Amount,
                        wt.SUBCODE AS SubCode,
                        COALESCE(s.crname, ci.DEB_NAME, wt.SUBCODE) AS CustomerName,
                        COALESCE(s.crnumber, ci.DEB_CODE, wt.SUBCODE) AS CustomerCode,
                        COALESCE(s.CRE_VAT_NO, ci.DEB_VAT_NO, '') AS CustomerVat,
                        COALESCE(s.CRE_TEL_NO1, ci.DEB_TEL_NO1, '') AS CustomerTel,
                        COALESCE((SELECT MAILADDRESS FROM subsemail WHERE SUBCODE = s.crnumber LIMIT 1), ci.DEB_INVOICE_EMAIL, '') AS CustomerEmail,
                        COALESCE(s.CRE_ADDRESS_NO1, ci.DEB_ADDRESS_NO1, '') AS CustomerAddress1,
                        COALESCE(s.CRE_ADDRESS_NO2, ci.DEB_ADDRESS_NO2, '') AS CustomerAddress2,
                        COALESCE(s.CRE_ADDRESS_NO3, ci.DEB_ADDRESS_NO3, '') AS CustomerAddress3,
                        COALESCE(s.CRE_POSTAL_NO1, ci.DEB_POSTAL_NO1, '') AS CustomerPostal1,
                        COALESCE(s.CRE_POSTAL_NO2, ci.DEB_POSTAL_NO2, '') AS CustomerPostal2,
                        COALESCE(s.CRE_POSTAL_CODE, s.CRE_ADDRESS_CODE, ci.DEB_POSTAL_CODE, ci.DEB_ADDRESS_CODE, '') AS CustomerPostalCode,
                        wt.CAPTUREDATETIME AS CaptureDateTime,
                        wt.CAPTUREBY AS CaptureBy,
                        COALESCE(we.SLNNAME, wt.CAPTUREBY) AS CaptureByName,
                        COALESCE(wt.CANCELORDER, 'N') AS CancelOrder,
                        wt.PASTELREF AS PastelRef,
                        COALESCE(wt.stsuborderno, 0) AS StSubOrderNo,
                        COALESCE(wt.stsuborderno, 0) AS stsuborderno,
                        COALESCE(wt.EXPORTED, 'N') AS Exported,
                        wt.DOCKET AS Docket,
                        wt.LOADCON AS LoadCon,
                        wt.DRIVER AS Driver,
                        wt.MEMO AS Memo,
                        COALESCE(wt.CINVOICED, 'N') AS CInvoiced,
                        wt.CINVNO AS CInvNo,
                        wt.CINVDATE AS CInvDate,
                        wt.CINVPERIOD AS CInvPeriod,
                        COALESCE(wt.CINVEXCL, wt.AMOUNT, 0) AS CInvExcl,
                        COALESCE(wt.CINVVAT, 0) AS CInvVat,
                        COALESCE(wt.CINVINCL, wt.AMOUNT, 0) AS CInvIncl,
                        COALESCE(wt.CVATPERC, 15.00) AS CVatPerc
                    FROM washbaytrans wt
                    LEFT OUTER JOIN subgeneralinfo s ON s.crnumber = wt.SUBCODE
                    LEFT OUTER JOIN clients_info ci ON ci.DEB_CODE = wt.SUBCODE
                    LEFT OUTER JOIN washbay_depots d ON d.DEPOTCODE = wt.DEPOTCODE
                    LEFT OUTER JOIN workemail we ON we.SLNCODE = wt.CAPTUREBY
                    WHERE wt.ORDERNO = @OrderNo;", new { OrderNo = orderNo });
            // Returning here skips the wash-type, trailer and company queries, which rely on the
            // order existing and on its depot and date.
            if (order == null) return NotFound(new { error = $"Washbay order #{orderNo} was not found." });
            // Fetch wash types with prices for receipt display
            var washTypes = await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        wot.WASHTYPE AS WashType,
                        COALESCE(wt.NAME, CONCAT('Wash Type #', wot.WASHTYPE)) AS WashTypeName,
                        (SELECT COALESCE(wp.COSTPRICE, 0) FROM washbay_pricelist wp WHERE wp.DEPOTCODE = COALESCE(NULLIF(wot.DEPOTCODE, 0), @DepotCode) AND wp.WASHTYPE = wot.WASHTYPE AND wp.FROMDATE <= @OrderDate AND (wp.TODATE >= @OrderDate OR wp.TODATE IS NULL) ORDER BY CASE WHEN UPPER(TRIM(COALESCE(wp.PRICECONFIRMED, 'N'))) = 'Y' THEN 0 ELSE 1 END, wp.TODATE DESC, wp.FROMDATE DESC LIMIT 1) AS costPrice,
                        (SELECT COALESCE(NULLIF(wp.STDPRICE, 0), NULLIF(wp.DEBSUBPRICE, 0), wp.COSTPRICE, 0) FROM washbay_pricelist wp WHERE wp.DEPOTCODE = COALESCE(NULLIF(wot.DEPOTCODE, 0), @DepotCode) AND wp.WASHTYPE = wot.WASHTYPE AND wp.FROMDATE <= @OrderDate AND (wp.TODATE >= @OrderDate OR wp.TODATE IS NULL) ORDER BY CASE WHEN UPPER(TRIM(COALESCE(wp.PRICECONFIRMED, 'N'))) = 'Y' THEN 0 ELSE 1 END, wp.TODATE DESC, wp.FROMDATE DESC LIMIT 1) AS subPrice,
                        (SELECT COALESCE(NULLIF(wp.DEBSUBPRICE, 0), NULLIF(wp.STDPRICE, 0), wp.COSTPRICE, 0) FROM washbay_pricelist wp WHERE wp.DEPOTCODE = COALESCE(NULLIF(wot.DEPOTCODE, 0), @DepotCode) AND wp.WASHTYPE = wot.WASHTYPE AND wp.FROMDATE <= @OrderDate AND (wp.TODATE >= @OrderDate OR wp.TODATE IS NULL) ORDER BY CASE WHEN UPPER(TRIM(COALESCE(wp.PRICECONFIRMED, 'N'))) = 'Y' THEN 0 ELSE 1 END, wp.TODATE DESC, wp.FROMDATE DESC LIMIT 1) AS dedicatedPrice,
                        (SELECT COALESCE(NULLIF(wp.SPECIALPRICE, 0), NULLIF(wp.STDPRICE, 0), wp.COSTPRICE, 0) FROM washbay_pricelist wp WHERE wp.DEPOTCODE = COALESCE(NULLIF(wot.DEPOTCODE, 0), @DepotCode) AND wp.WASHTYPE = wot.WASHTYPE AND wp.FROMDATE <= @OrderDate AND (wp.TODATE >= @OrderDate OR wp.TODATE IS NULL) ORDER BY CASE WHEN UPPER(TRIM(COALESCE(wp.PRICECONFIRMED, 'N'))) = 'Y' THEN 0 ELSE 1 END, wp.TODATE DESC, wp.FROMDATE DESC LIMIT 1) AS specialPrice,
                        COALESCE(wt.NAME, CONCAT('Wash Type #', wot.WASHTYPE)) AS washtypeDesc,
                        wot.WASHTYPE AS washtype,
                        'Washbay' AS category,
                        1 AS quantity,
                        COALESCE((SELECT COALESCE(pl.STDPRICE, pl.DEBSUBPRICE, 0) FROM washbay_pricelist pl WHERE pl.DEPOTCODE = wot.DEPOTCODE AND pl.WASHTYPE = wot.WASHTYPE AND pl.FROMDATE <= @OrderDate AND (pl.TODATE >= @OrderDate OR pl.TODATE IS NULL) ORDER BY CASE WHEN UPPER(TRIM(COALESCE(pl.PRICECONFIRMED, 'N'))) = 'Y' THEN 0 ELSE 1 END, pl.TODATE DESC, pl.FROMDATE DESC LIMIT 1), 0) AS price
                    FROM washordertypes wot
                    LEFT OUTER JOIN washtypes wt ON wt.`NO` = wot.WASHTYPE
                    WHERE wot.ORDERNO = @OrderNo;",
                    new { OrderNo = orderNo, DepotCode = Convert.ToInt32(order.DepotCode ?? 0), OrderDate = order.OrderDate != null ? Convert.ToDateTime(order.OrderDate).Date : DateTime.Today });
            // Fetch trailers
            var trailers = await connection.QueryAsync<dynamic>(@"
                    SELECT TRAILERREGNO AS TrailerRegNo, TRAILERPOS AS TrailerPos
                    FROM washbaytrailers
                    WHERE WASHBAYORDER = @OrderNo
                    ORDER BY TRAILERPOS ASC;",
                    new { OrderNo = orderNo });
            // Company info
            dynamic? company = null;
            // Both stay null if the company block fails. The response then carries company as
            // null, or a company object with no logo.
            string? logoBase64 = null;
            // This catch swallows every error, so a missing or unreadable companyinfo table does
            // not stop the receipt data being returned.
            try
            {
                // Only the first companyinfo row is used; with no row, company stays null.
                company = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT 
                            COMPANYNAME AS CompanyName,
                            ADDRESS1 AS Address1,
                            ADDRESS2 AS Address2,
                            ADDRESS3 AS Address3,
                            ADDRESS4 AS Address4,
                            ADDRESSCODE AS PostalCode,
                            COMPANYTEL AS Tel,
                            COMPANYFAX AS Fax,
                            COMPANYREG AS RegNo,
                            COMPANYVAT AS VatNo,
                            compemail AS Email,
                            BANKDETAILS1 AS BankName,
                            BANKDETAILS2 AS AccountNo,
                            BANKDETAILS3 AS BranchCode,
                            BANKDETAILS4 AS AccountType,
                            logo AS Logo
                        FROM companyinfo 
                        LIMIT 1;");
                // Dapper's dynamic rows can be read as a string-keyed dictionary, which lets the
                // code test for the Logo column without a runtime binder exception.
                if (company is System.Collections.Generic.IDictionary<string, object> companyDict &&
                    companyDict.TryGetValue("Logo", out var logoObj))
                {
                    // Only a non-empty byte array counts as a stored logo. Null or empty values
                    // leave logoBase64 null so the file fallback runs.
                    if (logoObj is byte[] logoBytes && logoBytes.Length > 0)
                    {
                        // The bytes are returned as a data URI labelled PNG, which the client can
                        // use directly as an image source.
                        logoBase64 = "data:image/png;base64," + Convert.ToBase64String(logoBytes);
                    }
                }
                // Local fallback for logos hosted in our wwwroot directory
                if (string.IsNullOrWhiteSpace(logoBase64))
                {
                    // File errors are swallowed so a logo problem never fails the request; the
                    // receipt simply has no logo.
                    try
                    {
                        // Candidates are tried in this order: the main logo under the app base
                        // directory, then under the working directory, then the icon file in those
                        // same two places.
                        var candidatePaths = new[]
                        {
                            System.IO.Path.Combine(AppContext.BaseDirectory, "wwwroot", "talnomex-logo.png"),
                            System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "talnomex-logo.png"),
                            System.IO.Path.Combine(AppContext.BaseDirectory, "wwwroot", "ST-S_Icon.png"),
                            System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "ST-S_Icon.png")
                        };

                        foreach (var path in candidatePaths)
                        {
                            if (System.IO.File.Exists(path))
                            {
                                var bytes = System.IO.File.ReadAllBytes(path);
                                logoBase64 = "data:image/png;base64," + Convert.ToBase64String(bytes);
                                // Stopping at the first existing file means an earlier candidate
                                // always wins.
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // ── Compute financials for receipt ──
            decimal cInvExcl = (order.CInvExcl != null && Convert.ToDecimal(order.CInvExcl) > 0)
                ? Convert.ToDecimal(order.CInvExcl)
                : (order.Amount != null ? Convert.ToDecimal(order.Amount) : 0m);
            // cInvExcl above takes the stored excl amount when it is positive, otherwise Amount.
            // The query already turns a null CINVEXCL into AMOUNT, so Amount is reached here
            // mainly when CINVEXCL is stored as zero. VAT percent falls back to 15 when null.
            decimal vatPerc = order.CVatPerc != null ? Convert.ToDecimal(order.CVatPerc) : 15.00m;
            // A stored VAT of zero or less, including a null the query turned into 0, is
            // recomputed. For example, excl 200.00 at 15 percent gives 200 × 0.15 = 30.00, rounded
            // to two decimals.
            decimal cInvVat = (order.CInvVat != null && Convert.ToDecimal(order.CInvVat) > 0)
                ? Convert.ToDecimal(order.CInvVat)
                : Math.Round(cInvExcl * (vatPerc / 100m), 2);
            // Incl is the stored value when positive. The query substitutes AMOUNT for a null
            // CINVINCL, so excl plus VAT is used only when that value is zero or less. Example:
            // CINVINCL 0, excl 200.00 and VAT 30.00 give 230.00.
            decimal cInvIncl = (order.CInvIncl != null && Convert.ToDecimal(order.CInvIncl) > 0)
                ? Convert.ToDecimal(order.CInvIncl)
                : cInvExcl + cInvVat;
            // Each wash-type row carries candidate prices, each taken from the single pricelist
            // row valid on the order date for that wash type and depot. Confirmed prices come
            // first, then the latest TODATE and FROMDATE. NULLIF skips zero prices, so STDPRICE 0
            // with DEBSUBPRICE 120 gives subPrice 120. The string casts below throw if a column
            // comes back as a non-string type, and the outer catch turns that into a 500.
            return Ok(new
            {
                order = order,
                customer = new
                {
                    customerName = (string)order.CustomerName,
                    customerCode = (string)order.CustomerCode,
                    customerVat = (string)order.CustomerVat,
                    customerTel = (string)order.CustomerTel,
                    customerEmail = (string)order.CustomerEmail,
                    customerAddress1 = (string)order.CustomerAddress1,
                    customerAddress2 = (string)order.CustomerAddress2,
                    customerAddress3 = (string)order.CustomerAddress3,
                    customerPostalCode = (string)order.CustomerPostalCode
                },
                company = company == null ? null : new
                {
                    companyName = (string)company.CompanyName,
                    regNo = (string)company.RegNo,
                    vatNo = (string)company.VatNo,
                    address1 = (string)company.Address1,
                    address2 = (string)company.Address2,
                    postalCode = (string)company.PostalCode,
                    tel = (string)company.Tel,
                    fax = (string)company.Fax,
                    email = (string)company.Email,
                    bankName = (string)company.BankName,
                    accountNo = (string)company.AccountNo,
                    branchCode = (string)company.BranchCode,
                    company_logo = logoBase64
                },
                washTypes = washTypes,
                trailers = trailers,
                financials = new
                {
                    exclAmount = cInvExcl,
                    vatAmount = cInvVat,
                    inclAmount = cInvIncl
                }
            });
        }
        catch (Exception ex)
        {
            // Any failure outside the company block, including query errors, ends here with the
            // exception message in the detail field.
            return StatusCode(500, new { error = "Failed to retrieve reprint data", detail = ex.Message });
        }
    }
}
