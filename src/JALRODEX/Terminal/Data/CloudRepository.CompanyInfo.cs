/*
 * Loads the company profile from the companyinfo table into a CompanyInfo, preferring company code
 * 1 and otherwise taking any row. Text fields are trimmed with empty defaults, a logo is kept both
 * as raw bytes and as a base64 data URL, and a missing code or name gets a default. Any exception
 * returns whatever has been filled so far instead of propagating.
 */
using Dapper;
using System;
using System.Data;
using System.Threading.Tasks;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        public async Task<CompanyInfo> GetCompanyInfoAsync()
        {
            var result = new CompanyInfo();

            try
            {
                using (IDbConnection conn = CreateConnection())
                {
                    dynamic row = await conn.QueryFirstOrDefaultAsync(@"
                        SELECT COMPANYCODE, COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, POSTALCODE, COMPANYTEL, COMPANYFAX, COMPANYREG,
                               COMPANYVAT, compemail, logo, showlogo
                        FROM companyinfo
                        WHERE COMPANYCODE = 1
                        LIMIT 1;");

                    if (row == null)
                    {
                        // Runs only when no row has code 1. If the table is empty, the result
                        // keeps its defaults and gets the fallback code and name below.
                        row = await conn.QueryFirstOrDefaultAsync(@"
                            SELECT COMPANYCODE, COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, POSTALCODE, COMPANYTEL, COMPANYFAX, COMPANYREG,
                                   COMPANYVAT, compemail, logo, showlogo
                            FROM companyinfo
                            LIMIT 1;");
                    }

                    if (row != null)
                    {
                        // A null code becomes 1. A value Convert.ToInt32 cannot parse throws into
                        // the catch, which returns a partly filled result.
                        result.CompanyCode = row.COMPANYCODE != null ? Convert.ToInt32(row.COMPANYCODE) : 1;
                        result.CompanyName = Convert.ToString(row.COMPANYNAME ?? string.Empty).Trim();
                        result.Address1 = Convert.ToString(row.ADDRESS1 ?? string.Empty).Trim();
                        result.Address2 = Convert.ToString(row.ADDRESS2 ?? string.Empty).Trim();
                        result.Address3 = Convert.ToString(row.ADDRESS3 ?? string.Empty).Trim();
                        result.Address4 = Convert.ToString(row.ADDRESS4 ?? string.Empty).Trim();
                        result.PostalCode = Convert.ToString(row.POSTALCODE ?? string.Empty).Trim();
                        result.CompanyTel = Convert.ToString(row.COMPANYTEL ?? string.Empty).Trim();
                        result.CompanyFax = Convert.ToString(row.COMPANYFAX ?? string.Empty).Trim();
                        result.CompanyReg = Convert.ToString(row.COMPANYREG ?? string.Empty).Trim();
                        result.CompanyVat = Convert.ToString(row.COMPANYVAT ?? string.Empty).Trim();
                        result.CompEmail = Convert.ToString(row.compemail ?? string.Empty).Trim();
                        // A missing showlogo value defaults to "Y", unlike the other text fields,
                        // which default to empty.
                        result.ShowLogo = Convert.ToString(row.showlogo ?? "Y").Trim();

                        // The `as` cast yields null when the column is not a byte array, so the
                        // logo is skipped rather than failing.
                        var logoBytes = row.logo as byte[];
                        if (logoBytes != null && logoBytes.Length > 0)
                        {
                            result.LogoBytes = logoBytes;
                            var mime = DetectImageMimeType(logoBytes);
                            result.LogoDataUrl = $"data:{mime};base64,{Convert.ToBase64String(logoBytes)}";
                        }
                    }

                    // Zero or negative codes are normalised to 1, the same default used for a null
                    // code.
                    if (result.CompanyCode <= 0)
                        result.CompanyCode = 1;

                    // Also covers the case where no row was found at all.
                    if (string.IsNullOrWhiteSpace(result.CompanyName))
                        result.CompanyName = "JALRODEX FUEL TERMINAL";

                    return result;
                }
            }
            catch
            {
                // Presentation logic should not crash the app if company info is missing.
                return result;
            }
        }
    }
}
