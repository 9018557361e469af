/*
 * Handles checking, creating and suspending client accounts in the clients and clients_info tables
 * through Dapper. Each action opens its own connection from _dbConnectionFactory and matches codes
 * with TRIM(DEB_CODE), so stored codes with padding still match. CreateClient checks the code,
 * then inside one transaction inserts both rows and passes the age-group and e-mail data to
 * SyncClientAgeGroups and SyncClientEmailContactsAsync, and writes an audit entry after the
 * commit. DeleteClient never removes rows: it sets the suspended flag in both tables and records a
 * SUSPEND_CLIENT audit entry. Exceptions inside each try block become a 500 whose body carries the
 * exception message.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ClientsController : ControllerBase
    {
        /// <summary>
        /// Reports whether an account code is already in use and changes no data; once a code is
        /// given and the query succeeds, the answer is a 200 with exists set to true or false.
        /// </summary>
        [HttpPost("check-code")]
        public async Task<IActionResult> CheckCode([FromBody] dynamic payload)
        {
            try
            {
                // The body arrives as a JSON element, so a missing body, a missing "code" property
                // or a whitespace-only value all end as an empty string and get a 400.
                string code = payload is System.Text.Json.JsonElement body && body.ValueKind == System.Text.Json.JsonValueKind.Object && body.TryGetProperty("code", out System.Text.Json.JsonElement codeValue) ? codeValue.ToString().Trim() : "";
                if (string.IsNullOrWhiteSpace(code))
                {
                    return BadRequest(new { exists = false, message = "Code is required" });
                }

                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // The input is trimmed but not upper-cased here, and the stored code is only
                    // trimmed, so whether 'abc' matches a stored 'ABC' depends on the column's
                    // collation; CreateClient upper-cases the code before its own check.
                    int count = await connection.ExecuteScalarAsync<int>(
                        "SELECT COUNT(1) FROM clients WHERE TRIM(DEB_CODE) = @Code;",
                        new { Code = code }
                    );

                    // Any count above zero reports exists = true; for example, a code stored on 2
                    // rows gives a count of 2 and still exists = true.
                    return Ok(new { exists = count > 0, message = count == 0 ? "Account code is available." : "Account code already exists." });
                }
            }
            catch (Exception ex)
            {
                // A database failure also carries exists = false, so callers have to read the
                // status code and not rely on exists alone.
                return StatusCode(500, new { exists = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Creates a client from one request: validation, a duplicate-code check, two inserts and
        /// the age-group and e-mail sync, and then an audit entry once the data is committed.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CreateClient([FromBody] SaveClientRequest request)
        {
            // Both required-field checks run before any connection is opened; a null, empty or
            // whitespace-only value fails them with a 400.
            if (string.IsNullOrWhiteSpace(request.DebCode))
            {
                return BadRequest(new { error = "Account Code is required." });
            }
            if (string.IsNullOrWhiteSpace(request.DebName))
            {
                return BadRequest(new { error = "Client Name is required." });
            }

            // The code is trimmed and upper-cased, so ' abc12 ' becomes 'ABC12'; this cleanCode is
            // used for the collision check, both inserts, the sync helpers, the audit entry and
            // the route value of the response.
            string cleanCode = request.DebCode.Trim().ToUpper();
            string cleanName = request.DebName.Trim();

            try
            {
                // The connection is disposed at the end of this block, after the audit entry has
                // been written.
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // Check code collision
                    int count = await connection.ExecuteScalarAsync<int>(
                        "SELECT COUNT(1) FROM clients WHERE TRIM(DEB_CODE) = @Code;",
                        new { Code = cleanCode });
                    // Returns 409 before anything is inserted, so a code that is already taken
                    // writes no rows.
                    if (count > 0)
                    {
                        return Conflict(new { error = $"A client with Account Code '{cleanCode}' already exists." });
                    }

                    // The clients row, the clients_info row, the age-group links and the e-mail
                    // contacts share one transaction, so a failure in any of them leaves no part of
                    // the client written.
                    if (connection.State != ConnectionState.Open) connection.Open();
                    // BeginTransaction needs an open connection. Dapper opens a closed connection
                    // for each command and closes it again, so the explicit Open above keeps it
                    // open for the transaction. If the block is left without Commit, disposing tx
                    // rolls the writes back.
                    using var tx = connection.BeginTransaction();

                    // The order, invoice and main balances are literal zeros, so every new client
                    // starts with no balance whatever the request holds.
                    string insertClientsSql = @"
                    INSERT INTO clients (
                        DEB_CODE, DEB_NAME, SUSPENDED, CREDITLIMIT, ORDERBALANCE, INVOICEBALANCE,
                        MULTILOADINV, INVOICETYPE, MULTICONTRACT, CLIENTLINKED, CLIENTEMAIL,
                        ACCOUNTNUMBER, MAINBALANCE, EXPORTLIST, EXPORTLOADS, RENAMEFIELD,
                        EXPORTPATH, PREVCL, SECUREBOOK, QUOTESYSTEM, QUOTETYPE, EMAILLOADDOCS,
                        STATEMENTTYPE, SHOWRECLOADS, LINKEDINVTYPE, invoicetypenoncon, singlenoncon,
                        serverip, serverport, serveruser, serverpassword, serveraccount,
                        altserverip, altserverport, altserveruser, altserverpassword, serversystem
                    ) VALUES (
                        @DebCode, @DebName, @Suspended, @CreditLimit, 0, 0,
                        @MultiLoadInv, @InvoiceType, @MultiContract, @ClientLinked, @ClientEmail,
                        @AccountNumber, 0, @ExportList, @ExportLoads, @RenameField,
                        @ExportPath, @PrevCl, @SecureBook, @QuoteSystem, @QuoteType, @EmailLoadDocs,
                        @StatementType, @ShowRecLoads, @LinkedInvType, @InvoiceTypeNonCon, @SingleNonCon,
                        @ServerIp, @ServerPort, @ServerUser, @ServerPassword, @ServerAccount,
                        @AltServerIp, @AltServerPort, @AltServerUser, @AltServerPassword, @ServerSystem
                    );";

                    // Flag columns accept only an exact 'Y': 'Y' is stored as 'Y', while 'y', 'N',
                    // an empty string or null are all stored as 'N'. Null text values become empty
                    // strings. CreditLimit, PrevCl and both ports are passed through unchanged.
                    await connection.ExecuteAsync(insertClientsSql, new
                    {
                        DebCode = cleanCode,
                        DebName = cleanName,
                        Suspended = request.Suspended == "Y" ? "Y" : "N",
                        CreditLimit = request.CreditLimit,
                        MultiLoadInv = request.MultiLoadInv == "Y" ? "Y" : "N",
                        InvoiceType = request.InvoiceType ?? string.Empty,
                        MultiContract = request.MultiContract == "Y" ? "Y" : "N",
                        ClientLinked = request.ClientLinked == "Y" ? "Y" : "N",
                        ClientEmail = request.ClientEmail == "Y" ? "Y" : "N",
                        AccountNumber = request.AccountNumber ?? string.Empty,
                        ExportList = request.ExportList == "Y" ? "Y" : "N",
                        ExportLoads = request.ExportLoads == "Y" ? "Y" : "N",
                        RenameField = request.RenameField ?? string.Empty,
                        ExportPath = request.ExportPath ?? string.Empty,
                        PrevCl = request.PrevCl,
                        SecureBook = request.SecureBook == "Y" ? "Y" : "N",
                        QuoteSystem = request.QuoteSystem == "Y" ? "Y" : "N",
                        QuoteType = request.QuoteType ?? string.Empty,
                        EmailLoadDocs = request.EmailLoadDocs == "Y" ? "Y" : "N",
                        StatementType = request.StatementType ?? string.Empty,
                        ShowRecLoads = request.ShowRecLoads == "Y" ? "Y" : "N",
                        LinkedInvType = request.LinkedInvType ?? string.Empty,
                        InvoiceTypeNonCon = request.InvoiceTypeNonCon ?? string.Empty,
                        SingleNonCon = request.SingleNonCon ?? string.Empty,
                        ServerIp = request.ServerIp ?? string.Empty,
                        ServerPort = request.ServerPort,
                        ServerUser = request.ServerUser ?? string.Empty,
                        ServerPassword = request.ServerPassword ?? string.Empty,
                        ServerAccount = request.ServerAccount ?? string.Empty,
                        AltServerIp = request.AltServerIp ?? string.Empty,
                        AltServerPort = request.AltServerPort,
                        AltServerUser = request.AltServerUser ?? string.Empty,
                        AltServerPassword = request.AltServerPassword ?? string.Empty,
                        ServerSystem = request.ServerSystem ?? string.Empty
                    }, tx);

                    // clients_info repeats the code, name, suspended flag and both server setups
                    // of the clients row. They come from the same request values, so the two rows
                    // agree.
                    string insertInfoSql = @"
                    INSERT INTO clients_info (
                        DEB_CODE, DEB_NAME, DEB_VAT_NO, DEB_REG_NO, DEB_TYPE,
                        DEB_ADDRESS_NO1, DEB_ADDRESS_NO2, DEB_ADDRESS_NO3, DEB_ADDRESS_NO4, DEB_ADDRESS_CODE,
                        DEB_POSTAL_NO1, DEB_POSTAL_NO2, DEB_POSTAL_NO3, DEB_POSTAL_NO4, DEB_POSTAL_CODE,
                        DEB_TEL_NO1, DEB_TEL_NO2, DEB_TEL_NO3, DEB_FAX_NO, DEB_SUSPENDED,
                        DEB_CREDIT_APP, DEB_CREDIT_APP_DATE, DEB_CREDIT_APP_DATE_EXP,
                        DEB_AGREEMENT, DEB_AGREEMENT_DATE, DEB_AGREEMENT_DATE_EXP,
                        DEB_STATEMENT_EMAIL, DEB_INVOICE_EMAIL, DEB_GENERAL_EMAIL,
                        ACCOUNTING_CODE, ACCOUNTING_CODE2, VENDORNO,
                        DEB_CONTACT_PERSON1, DEB_CONTACT_PERSON2, DEB_CONTACT_PERSON3,
                        FUELCATEGORY, TERM, TRADEDISC, INTEREST, OPENEDDATE,
                        serverip, serverport, serveruser, serverpassword, serveraccount,
                        altserverip, altserverport, altserveruser, altserverpassword, serversystem,
                        sageonlineimport
                    ) VALUES (
                        @DebCode, @DebName, @VatNo, @RegNo, @DebType,
                        @Addr1, @Addr2, @Addr3, @Addr4, @AddrCode,
                        @Post1, @Post2, @Post3, @Post4, @PostCode,
                        @Tel1, @Tel2, @Tel3, @Fax, @Suspended,
                        @CreditApp, @CreditAppDate, @CreditAppDateExp,
                        @Agreement, @AgreementDate, @AgreementDateExp,
                        @StatementEmail, @InvoiceEmail, @GeneralEmail,
                        @AccountingCode, @AccountingCode2, @VendorNo,
                        @Contact1, @Contact2, @Contact3,
                        @FuelCategory, @Term, @TradeDisc, @Interest, @OpenedDate,
                        @ServerIp, @ServerPort, @ServerUser, @ServerPassword, @ServerAccount,
                        @AltServerIp, @AltServerPort, @AltServerUser, @AltServerPassword, @ServerSystem,
                        @SageOnlineImport
                    );";

                    // OpenedDate falls back to DateTime.Today, which is the server's local date at
                    // midnight. DebType and the credit-application and agreement dates have no
                    // default and are passed as given.
                    await connection.ExecuteAsync(insertInfoSql, new
                    {
                        DebCode = cleanCode,
                        DebName = cleanName,
                        VatNo = request.DebVatNo ?? string.Empty,
                        RegNo = request.DebRegNo ?? string.Empty,
                        DebType = request.DebType,
                        Addr1 = request.Address1 ?? string.Empty,
                        Addr2 = request.Address2 ?? string.Empty,
                        Addr3 = request.Address3 ?? string.Empty,
                        Addr4 = request.Address4 ?? string.Empty,
                        AddrCode = request.AddressCode ?? string.Empty,
                        Post1 = request.Postal1 ?? string.Empty,
                        Post2 = request.Postal2 ?? string.Empty,
                        Post3 = request.Postal3 ?? string.Empty,
                        Post4 = request.Postal4 ?? string.Empty,
                        PostCode = request.PostalCode ?? string.Empty,
                        Tel1 = request.TelNo1 ?? string.Empty,
                        Tel2 = request.TelNo2 ?? string.Empty,
                        Tel3 = request.TelNo3 ?? string.Empty,
                        Fax = request.FaxNo ?? string.Empty,
                        Suspended = request.Suspended == "Y" ? "Y" : "N",
                        CreditApp = request.CreditApp == "Y" ? "Y" : "N",
                        CreditAppDate = request.CreditAppDate,
                        CreditAppDateExp = request.CreditAppDateExp,
                        Agreement = request.Agreement == "Y" ? "Y" : "N",
                        AgreementDate = request.AgreementDate,
                        AgreementDateExp = request.AgreementDateExp,
                        StatementEmail = request.StatementEmail ?? string.Empty,
                        InvoiceEmail = request.InvoiceEmail ?? string.Empty,
                        GeneralEmail = request.GeneralEmail ?? string.Empty,
                        AccountingCode = request.AccountingCode ?? string.Empty,
                        AccountingCode2 = request.AccountingCode2 ?? string.Empty,
                        VendorNo = request.VendorNo ?? string.Empty,
                        Contact1 = request.ContactPerson1 ?? string.Empty,
                        Contact2 = request.ContactPerson2 ?? string.Empty,
                        Contact3 = request.ContactPerson3 ?? string.Empty,
                        FuelCategory = request.FuelCategory ?? string.Empty,
                        Term = request.Term ?? string.Empty,
                        TradeDisc = request.TradeDisc ?? string.Empty,
                        Interest = request.Interest ?? string.Empty,
                        OpenedDate = request.OpenedDate ?? DateTime.Today,
                        ServerIp = request.ServerIp ?? string.Empty,
                        ServerPort = request.ServerPort,
                        ServerUser = request.ServerUser ?? string.Empty,
                        ServerPassword = request.ServerPassword ?? string.Empty,
                        ServerAccount = request.ServerAccount ?? string.Empty,
                        AltServerIp = request.AltServerIp ?? string.Empty,
                        AltServerPort = request.AltServerPort,
                        AltServerUser = request.AltServerUser ?? string.Empty,
                        AltServerPassword = request.AltServerPassword ?? string.Empty,
                        ServerSystem = request.ServerSystem ?? string.Empty,
                        SageOnlineImport = request.SageOnlineImport == "Y" ? "Y" : "N"
                    }, tx);

                    // The LinkedAgeGroups list takes precedence when it has at least one entry;
                    // otherwise the plain LinkedAgeGroupIds list, which may be null, is used. For
                    // example, entries with GroupId 5 and GroupId 9 give [5, 9].
                    var prepLinkedIds = request.LinkedAgeGroups != null && request.LinkedAgeGroups.Any()
                        ? request.LinkedAgeGroups.Select(x => x.GroupId).ToList()
                        : request.LinkedAgeGroupIds;

                    // When the list is in use, the default is the first entry marked IsDefault,
                    // which gives 9 for {5, false}, {9, true}. It is null when no entry is marked,
                    // and DefaultAgeGroupId is then ignored.
                    var prepDefaultId = request.LinkedAgeGroups != null && request.LinkedAgeGroups.Any()
                        ? request.LinkedAgeGroups.FirstOrDefault(x => x.IsDefault)?.GroupId
                        : request.DefaultAgeGroupId;

                    // This call runs on the same connection and transaction as the inserts, so its
                    // writes are committed or rolled back together with them.
                    await SyncClientAgeGroups(connection, cleanCode, prepLinkedIds, prepDefaultId, tx);

                    // Save Email Contacts
                    if (request.EmailContacts != null)
                    {
                        // No contact rows are written when EmailContacts is null. The statement,
                        // invoice and general e-mail strings are passed exactly as received,
                        // without the empty-string defaults used for clients_info.
                        await SyncClientEmailContactsAsync(connection, cleanCode, request.EmailContacts, request.StatementEmail, request.InvoiceEmail, request.GeneralEmail, tx);
                    }
                    // Commit is reached only after every write above has succeeded. The audit call
                    // below runs outside the transaction, so if it throws, the catch returns 500
                    // even though the client rows are already committed.
                    tx.Commit();

                    // Audit Log for creation
                    await _auditService.LogAsync(
                        entityName: "Client",
                        entityId: cleanCode,
                        action: "CREATE_CLIENT",
                        httpContext: HttpContext,
                        details: $"Created Client Account '{cleanCode}' ({cleanName}).",
                        postChangeValues: request
                    );

                    // Returns 201 with a Location header built from the GetClient action and the
                    // clean code, plus the code and a message in the body.
                    return CreatedAtAction(nameof(GetClient), new { code = cleanCode }, new { code = cleanCode, message = "Client account created successfully." });
                }
            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller inside the error text.
                return StatusCode(500, new { error = $"Failed to create client account: {ex.Message}" });
            }
        }

        /// <summary>
        /// Soft-deletes a client by marking it suspended; no rows are removed from either table.
        /// </summary>
        [HttpDelete("{code}")]
        public async Task<IActionResult> DeleteClient(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { error = "Account Code is required." });
            }

            // The code is only trimmed and not upper-cased, so, as in CheckCode, case matching
            // depends on the column collation.
            string cleanCode = code.Trim();

            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // Reads the row first so that a missing client gets a 404 and DEB_NAME is
                    // available for the audit text. A client that is already suspended is still
                    // found and is suspended again.
                    dynamic client = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT DEB_CODE, DEB_NAME, SUSPENDED FROM clients WHERE TRIM(DEB_CODE) = @Code;",
                        new { Code = cleanCode });
                    if (client == null)
                    {
                        return NotFound(new { error = $"Client '{cleanCode}' was not found." });
                    }

                    // Suspend instead of deleting
                    await connection.ExecuteAsync(
                        "UPDATE clients SET SUSPENDED = 'Y' WHERE TRIM(DEB_CODE) = @Code;",
                        new { Code = cleanCode });
                    // The two updates run without a transaction, and each commits on its own.
                    // clients_info is not checked for a matching row, so a missing info row just
                    // means zero rows are updated, with no error.
                    await connection.ExecuteAsync(
                        "UPDATE clients_info SET DEB_SUSPENDED = 'Y' WHERE TRIM(DEB_CODE) = @Code;",
                        new { Code = cleanCode });

                    // client.DEB_NAME is read from the dynamic row, so the property name must
                    // match the selected column name exactly.
                    await _auditService.LogAsync(
                        entityName: "Client",
                        entityId: cleanCode,
                        action: "SUSPEND_CLIENT",
                        httpContext: HttpContext,
                        details: $"Suspended Client Account '{cleanCode}' ({client.DEB_NAME})."
                    );

                    // Callers receive a 200 with the confirmation text under the key error.
                    return Ok(new { error = $"Client '{cleanCode}' was suspended. (Permanent deletion is disabled to preserve operational history)." });
                }
            }
            catch (Exception ex)
            {
                // A failure in the lookup, in either update or in the audit call ends up here, and
                // any update that already ran stays in place.
                return StatusCode(500, new { error = $"Failed to suspend client: {ex.Message}" });
            }
        }
    }
}
