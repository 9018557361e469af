/*
 * Creates a diesel or maintenance client account for a subcontractor and links it back to the
 * subcontractor's record. The request's code and name are normalized, then the subcontractor is
 * looked up in subgeneralinfo to fill a missing name and the contact details. A client code of at
 * most 20 characters and a name of at most 50 are derived, with the code made unique against
 * existing clients. Rows are then inserted into clients and clients_info, after which the
 * subcontractor's link and allow columns are set and an audit entry is written.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Infrastructure;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SuppliersController : ControllerBase
    {
        [HttpPost("auto-create-link-client")]
        public async Task<IActionResult> AutoCreateLinkClient([FromBody] AutoCreateLinkClientRequest request)
        {
            // A null body or a blank Type is rejected before any database work.
            if (request == null || string.IsNullOrWhiteSpace(request.Type))
            {
                return BadRequest(new { message = "Type ('DIESEL' or 'MAINTENANCE') is required" });
            }

            // Only DIESEL, in any case, selects the diesel branch; every other Type value, such as
            // "xyz", is treated as maintenance.
            var isDiesel = request.Type.Trim().Equals("DIESEL", StringComparison.OrdinalIgnoreCase);
            // 1 marks diesel and 2 marks maintenance; the value goes into clients_info.DEB_TYPE
            // and the response.
            int debType = isDiesel ? 1 : 2;
            string suffix = isDiesel ? "DIESEL" : "MAINTENANCE";
            string prefix = isDiesel ? "D" : "M";
            // These two names are interpolated straight into the UPDATE text, so they must stay
            // fixed literals chosen here and never come from the request.
            string linkColumn = isDiesel ? "DIESELLINKACCOUNT" : "MAINTENANCELINKACCOUNT";
            string allowColumn = isDiesel ? "DIESELALLOW" : "ALLOWMAINTENANCE";

            // Uppercasing here lets the later [^A-Z0-9] filter keep letters as well as digits.
            var rawCr = (request.CrNumber ?? string.Empty).Trim().ToUpper();
            var rawName = (request.CrName ?? string.Empty).Trim().ToUpper();

            // Either value can drive the rest: the code gives the lookup and client code, and the
            // name can stand in for both.
            if (string.IsNullOrWhiteSpace(rawCr) && string.IsNullOrWhiteSpace(rawName))
            {
                return BadRequest(new { message = "Subcontractor Code or Name is required to auto-create client" });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // 1. Fetch master subcontractor record from subgeneralinfo
                var subRecord = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT CRNUMBER, CRNAME, CRE_CONTACT, CRE_REG_NO, CRE_VAT_NO,
                           CRE_ADDRESS_NO1, CRE_ADDRESS_NO2, CRE_ADDRESS_NO3, CRE_ADDRESS_CODE, CRE_TEL_NO1
                    FROM subgeneralinfo 
                    WHERE TRIM(CRNUMBER) = @Code LIMIT 1;",
                    new { Code = rawCr });

                // When only a name was sent, the lookup runs with an empty code and matches only a
                // row whose trimmed CRNUMBER is empty. A name supplied in the request wins over
                // the stored CRNAME.
                if (subRecord != null && string.IsNullOrWhiteSpace(rawName))
                {
                    rawName = ((string)subRecord.CRNAME ?? string.Empty).Trim().ToUpper();
                }

                // Fall back to the code if the name is still empty
                if (string.IsNullOrWhiteSpace(rawName))
                {
                    // With no name anywhere, the cleaned-up raw code becomes the name, e.g. "AB
                    // 12" gives "AB 12 DIESEL".
                    rawName = rawCr;
                }

                // 2. Clean subcontractor code
                // Keep letters and numbers only
                string cleanSubCode = System.Text.RegularExpressions.Regex.Replace(rawCr, "[^A-Z0-9]", "");
                // The filtered code is empty when no code was sent or it held only symbols, such
                // as "--".
                if (string.IsNullOrWhiteSpace(cleanSubCode))
                {
                    // Fallback to name slug (max 10 chars) if code empty
                    cleanSubCode = System.Text.RegularExpressions.Regex.Replace(rawName, "[^A-Z0-9]", "");
                    // The name slug is cut to 10 characters, e.g. "ACMEHAULAGECO" becomes
                    // "ACMEHAULAG".
                    if (cleanSubCode.Length > 10)
                    {
                        cleanSubCode = cleanSubCode.Substring(0, 10);
                    }
                }

                // Construct candidate code: 'D-' or 'M-' + cleanSubCode
                string candidateCode = prefix + "-" + cleanSubCode;
                // A 25-character code becomes the prefix, the dash and its first 18 characters.
                if (candidateCode.Length > 20)
                {
                    candidateCode = candidateCode.Substring(0, 20);
                }

                // 3. Find an available unique candidate code (max 20 chars)
                int counter = 1;
                // Each pass counts clients with this code and stops at the first unused one. For
                // example, if "D-ABC" is taken, the next try is "D-ABC-1", then "D-ABC-2".
                while (true)
                {
                    var existsCount = await connection.ExecuteScalarAsync<int>(
                        "SELECT COUNT(1) FROM clients WHERE TRIM(DEB_CODE) = @Code;",
                        new { Code = candidateCode });

                    if (existsCount == 0)
                    {
                        break;
                    }

                    // Append custom numeric index to maintain uniqueness within 20 bounds
                    var suffixStr = $"-{counter}";
                    // The base is rebuilt from cleanSubCode each pass so suffixes never stack.
                    // With counter 12, the suffix "-12" has 3 characters, which leaves a
                    // 17-character base.
                    var allowedBaseLength = 20 - suffixStr.Length;
                    var baseCode = prefix + "-" + cleanSubCode;
                    if (baseCode.Length > allowedBaseLength)
                    {
                        baseCode = baseCode.Substring(0, allowedBaseLength);
                    }
                    candidateCode = baseCode + suffixStr;
                    counter++;
                }

                // 4. Construct candidate name (max 50 chars) appending " DIESEL" or " MAINTENANCE"
                string candidateName = rawName + " " + suffix;
                if (candidateName.Length > 50)
                {
                    // This leaves 38 characters of name for MAINTENANCE and 43 for DIESEL. Trim
                    // drops a space left at the cut, so the result stays within 50.
                    var allowedNameLength = 50 - suffix.Length - 1;
                    candidateName = rawName.Substring(0, allowedNameLength).Trim() + " " + suffix;
                }

                // 5. Create master client in `clients` table
                await connection.ExecuteAsync(@"
                    INSERT INTO clients (
                        DEB_CODE, DEB_NAME, SUSPENDED, CREDITLIMIT, ORDERBALANCE, INVOICEBALANCE,
                        MULTILOADINV, MULTICONTRACT, CLIENTLINKED, CLIENTEMAIL, MAINBALANCE, MAINTENANCELINKACCOUNT
                    ) VALUES (
                        @DebCode, @DebName, 'N', 0, 0, 0,
                        'N', 'N', 'N', 'N', 0, ''
                    );",
                    new { DebCode = candidateCode, DebName = candidateName });

                // 6. Create detailed client info in `clients_info` table
                string addr1 = subRecord?.CRE_ADDRESS_NO1 ?? string.Empty;
                // When no subcontractor row was found, subRecord is null, so each of these fields
                // becomes an empty string rather than null.
                string addr2 = subRecord?.CRE_ADDRESS_NO2 ?? string.Empty;
                string addr3 = subRecord?.CRE_ADDRESS_NO3 ?? string.Empty;
                string addrCode = subRecord?.CRE_ADDRESS_CODE ?? string.Empty;
                string tel = subRecord?.CRE_TEL_NO1 ?? string.Empty;
                string contact = subRecord?.CRE_CONTACT ?? string.Empty;
                string vatNo = subRecord?.CRE_VAT_NO ?? string.Empty;
                string regNo = subRecord?.CRE_REG_NO ?? string.Empty;

                // The detail row reuses the same code and name, so both tables share one key, and
                // the opened date comes from the database clock.
                await connection.ExecuteAsync(@"
                    INSERT INTO clients_info (
                        DEB_CODE, DEB_NAME, DEB_TYPE, DEB_SUSPENDED,
                        DEB_VAT_NO, DEB_REG_NO,
                        DEB_ADDRESS_NO1, DEB_ADDRESS_NO2, DEB_ADDRESS_NO3, DEB_ADDRESS_CODE,
                        DEB_TEL_NO1, DEB_CONTACT_PERSON1, OPENEDDATE
                    ) VALUES (
                        @DebCode, @DebName, @DebType, 'N',
                        @VatNo, @RegNo,
                        @Addr1, @Addr2, @Addr3, @AddrCode,
                        @Tel, @Contact, NOW()
                    );",
                    new
                    {
                        DebCode = candidateCode,
                        DebName = candidateName,
                        DebType = debType,
                        VatNo = vatNo,
                        RegNo = regNo,
                        Addr1 = addr1,
                        Addr2 = addr2,
                        Addr3 = addr3,
                        AddrCode = addrCode,
                        Tel = tel,
                        Contact = contact
                    });

                // 7. Update subgeneralinfo to establish the link
                if (!string.IsNullOrWhiteSpace(rawCr) && subRecord != null)
                {
                    // The link is written only when a code was sent and its record exists.
                    // Otherwise the client is still created but left unlinked, and no audit entry
                    // is logged.
                    await connection.ExecuteAsync($@"
                        UPDATE subgeneralinfo 
                        SET {linkColumn} = @DebCode, {allowColumn} = 'Y' 
                        WHERE TRIM(CRNUMBER) = @CrNumber;",
                        new { DebCode = candidateCode, CrNumber = rawCr });

                    // Log audit
                    await _auditService.LogAsync(
                        "SubcontractorLinkAccount",
                        rawCr,
                        "AUTO_CREATE_LINK_CLIENT",
                        HttpContext,
                        null,
                        null,
                        $"Auto-created and linked {suffix} client '{candidateCode}' ({candidateName}) to subcontractor {rawCr}.");
                }

                // The same response shape is returned whether or not the link step ran.
                return Ok(new AutoCreateLinkClientResponse
                {
                    DebCode = candidateCode,
                    DebName = candidateName,
                    DebType = debType,
                    TypeName = suffix,
                    Message = $"{suffix} client '{candidateName}' ({candidateCode}) successfully created and linked."
                });
            }
            catch (Exception ex)
            {
                // Any failure from the queries, inserts, update or audit call ends here, and the
                // exception message is passed back in the 500 body.
                return StatusCode(500, new { message = "Error auto-creating link client: " + ex.Message });
            }
        }
    }
}
