/*
 * Fetches the single company row with the lowest company code and turns its stored logo bytes into
 * a PNG data URI, returning both as a tuple. The connection is disposed when the method returns,
 * and any query failure yields a null company and an empty URI rather than an exception.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Auth;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class CustomerReportsController : ControllerBase
{
    private async Task<(dynamic? company, string logoDataUri)> GetCompanyInfoAsync()
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // COALESCE makes both bank statement flags read 'N' when they are null.
            var info = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        COMPANYCODE, COMPANYNAME, COMPANYREG, COMPANYVAT,
                        COMPANYTEL, COMPANYFAX,
                        ADDRESS1, ADDRESS2, ADDRESS3, ADDRESSCODE,
                        POSTALADDRESS1, POSTALADDRESS2, POSTALCODE,
                        compemail, emailaddress,
                        BANKDETAILS1, BANKDETAILS2, BANKDETAILS3, BANKDETAILS4,
                        BANKDETAIL5, BANKDETAILS6, BANKDETAILS7, BANKDETAILS8,
                        COALESCE(BANKSTATEMENT, 'N') AS BANKSTATEMENT,
                        COALESCE(BANKSTATEMENT2, 'N') AS BANKSTATEMENT2,
                        BTBRANCHCODE, BTACCOUNTNO,
                        logo
                    FROM companyinfo
                    ORDER BY COMPANYCODE ASC
                    LIMIT 1;");

            // Stays empty when there is no row, no logo, a zero-length logo or a failed cast.
            string logoDataUri = string.Empty;
            if (info != null && info.logo != null)
            {
                try
                {
                    // If this cast throws, the inner catch still lets the company row be returned.
                    byte[] logoBytes = (byte[])info.logo;

                    if (logoBytes.Length > 0)
                    {
                        // For example, the bytes 1, 2, 3 become data:image/png;base64,AQID.
                        logoDataUri = "data:image/png;base64," + Convert.ToBase64String(logoBytes);
                    }
                }
                catch
                {
                    // Ignore logo conversion issues
                }
            }

            return (company: (object?)info, logoDataUri);
        }
        catch
        {
            return (null, string.Empty);
        }
    }
}
