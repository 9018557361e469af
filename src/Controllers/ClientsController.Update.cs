/*
 * Applies a full edit of one client account sent as a PUT body. It reads a snapshot of the current
 * client, joined with its clients_info row, and answers 404 if the client is missing. On one
 * connection and transaction it updates clients, upserts clients_info, syncs linked age groups
 * and, when contacts are sent, e-mail contacts. The e-mail sync can rewrite the request's e-mail
 * fields. After commit it builds a readable list of changes from the snapshot and the request, and
 * writes one audit entry. Any exception becomes a 500 response carrying the exception text.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ClientsController : ControllerBase
    {
        /// <summary>
        /// Both routes bind the same {code} segment and reach this one action, so "account/ABC" and
        /// "ABC" behave identically.
        /// </summary>
        [HttpPut("account/{code}")]
        [HttpPut("{code}")]
        public async Task<IActionResult> UpdateClient(string code, [FromBody] SaveClientRequest request)
        {
            // A null, empty or whitespace-only code is rejected here, before any connection is
            // created.
            if (string.IsNullOrWhiteSpace(code)) return BadRequest(new { message = "Account Code is required." });

            // The code is trimmed because every query below matches it against TRIM(DEB_CODE), so
            // stored codes with padding still match.
            string debCode = code.Trim();
            // A missing name becomes an empty string, not the stored name, so the update below
            // clears DEB_NAME when the body omits it.
            string debName = request.DebName?.Trim() ?? string.Empty;

            try
            {
                // The connection lives until the end of the try block. The same instance is passed
                // to both sync helpers.
                using var conn = _dbConnectionFactory.CreateConnection();

                // This snapshot is read before any write and outside the transaction. It is needed
                // for the 404 check, for the change list and as the audit's pre-change values. The
                // LEFT JOIN still finds clients with no clients_info row; the ci columns are then
                // null and the diffs below treat them as empty. If several rows match the trimmed
                // code, only the first is used.
                var preChangeValues = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT c.*, ci.DEB_VAT_NO, ci.DEB_REG_NO, ci.DEB_TYPE, ci.DEB_STATEMENT_EMAIL, ci.DEB_INVOICE_EMAIL, ci.ACCOUNTING_CODE, ci.DEB_TEL_NO1, ci.DEB_CONTACT_PERSON1
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    WHERE TRIM(c.DEB_CODE) = @Code;", new { Code = debCode });

                // Returning here happens before the transaction exists, so nothing has been
                // written.
                if (preChangeValues == null) return NotFound(new { message = $"Client '{debCode}' was not found." });

                // The clients update, the clients_info upsert, the age-group sync and the e-mail
                // contact sync share one transaction, so a failure in any of them leaves none of
                // them written.
                if (conn.State != ConnectionState.Open) conn.Open();
                // BeginTransaction needs an open connection, which is why the state check above
                // opens it explicitly. If Commit is never reached, disposing this transaction at
                // the end of the scope rolls back every statement run with it.
                using var tx = conn.BeginTransaction();

                // 1. Update clients table
                var updateSql = @"
                    UPDATE clients SET
                        DEB_NAME = @DebName,
                        SUSPENDED = @Suspended,
                        CREDITLIMIT = @CreditLimit,
                        MULTILOADINV = @MultiLoadInv,
                        INVOICETYPE = @InvoiceType,
                        MULTICONTRACT = @MultiContract,
                        CLIENTLINKED = @ClientLinked,
                        CLIENTEMAIL = @ClientEmail,
                        ACCOUNTNUMBER = @AccountNumber,
                        EXPORTLIST = @ExportList,
                        EXPORTLOADS = @ExportLoads,
                        RENAMEFIELD = @RenameField,
                        EXPORTPATH = @ExportPath,
                        PREVCL = @PrevCl,
                        SECUREBOOK = @SecureBook,
                        QUOTESYSTEM = @QuoteSystem,
                        QUOTETYPE = @QuoteType,
                        EMAILLOADDOCS = @EmailLoadDocs,
                        STATEMENTTYPE = @StatementType,
                        SHOWRECLOADS = @ShowRecLoads,
                        LINKEDINVTYPE = @LinkedInvType,
                        invoicetypenoncon = @InvoiceTypeNonCon,
                        singlenoncon = @SingleNonCon,
                        serverip = @ServerIp,
                        serverport = @ServerPort,
                        serveruser = @ServerUser,
                        serverpassword = COALESCE(NULLIF(@ServerPassword, '********'), serverpassword),
                        serveraccount = @ServerAccount,
                        altserverip = @AltServerIp,
                        altserverport = @AltServerPort,
                        altserveruser = @AltServerUser,
                        altserverpassword = COALESCE(NULLIF(@AltServerPassword, '********'), altserverpassword),
                        serversystem = @ServerSystem
                    WHERE TRIM(DEB_CODE) = @DebCode;";

                // Each Y/N flag is stored as "Y" only for an exact "Y". "y", null or anything else
                // becomes "N". Other null strings become empty strings. CreditLimit, PrevCl and
                // the ports are passed unchanged. For passwords, NULLIF turns the mask "********"
                // into NULL and COALESCE then keeps the stored value. A null password becomes "",
                // which is not the mask, so it overwrites the stored one with an empty string. The
                // affected-row count is not checked.
                await conn.ExecuteAsync(updateSql, new
                {
                    DebCode = debCode,
                    DebName = debName,
                    Suspended = request.Suspended == "Y" ? "Y" : "N",
                    request.CreditLimit,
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
                    request.PrevCl,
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
                    request.ServerPort,
                    ServerUser = request.ServerUser ?? string.Empty,
                    ServerPassword = request.ServerPassword ?? string.Empty,
                    ServerAccount = request.ServerAccount ?? string.Empty,
                    AltServerIp = request.AltServerIp ?? string.Empty,
                    request.AltServerPort,
                    AltServerUser = request.AltServerUser ?? string.Empty,
                    AltServerPassword = request.AltServerPassword ?? string.Empty,
                    ServerSystem = request.ServerSystem ?? string.Empty
                }, tx);

                // 2. Update clients_info table
                var infoSql = @"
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
                        @ServerIp, @ServerPort, @ServerUser, NULLIF(@ServerPassword, '********'), @ServerAccount,
                        @AltServerIp, @AltServerPort, @AltServerUser, NULLIF(@AltServerPassword, '********'), @ServerSystem,
                        @SageOnlineImport
                    ) ON DUPLICATE KEY UPDATE
                        DEB_NAME = VALUES(DEB_NAME),
                        DEB_VAT_NO = VALUES(DEB_VAT_NO),
                        DEB_REG_NO = VALUES(DEB_REG_NO),
                        DEB_TYPE = VALUES(DEB_TYPE),
                        DEB_ADDRESS_NO1 = VALUES(DEB_ADDRESS_NO1),
                        DEB_ADDRESS_NO2 = VALUES(DEB_ADDRESS_NO2),
                        DEB_ADDRESS_NO3 = VALUES(DEB_ADDRESS_NO3),
                        DEB_ADDRESS_NO4 = VALUES(DEB_ADDRESS_NO4),
                        DEB_ADDRESS_CODE = VALUES(DEB_ADDRESS_CODE),
                        DEB_POSTAL_NO1 = VALUES(DEB_POSTAL_NO1),
                        DEB_POSTAL_NO2 = VALUES(DEB_POSTAL_NO2),
                        DEB_POSTAL_NO3 = VALUES(DEB_POSTAL_NO3),
                        DEB_POSTAL_NO4 = VALUES(DEB_POSTAL_NO4),
                        DEB_POSTAL_CODE = VALUES(DEB_POSTAL_CODE),
                        DEB_TEL_NO1 = VALUES(DEB_TEL_NO1),
                        DEB_TEL_NO2 = VALUES(DEB_TEL_NO2),
                        DEB_TEL_NO3 = VALUES(DEB_TEL_NO3),
                        DEB_FAX_NO = VALUES(DEB_FAX_NO),
                        DEB_SUSPENDED = VALUES(DEB_SUSPENDED),
                        DEB_CREDIT_APP = VALUES(DEB_CREDIT_APP),
                        DEB_CREDIT_APP_DATE = VALUES(DEB_CREDIT_APP_DATE),
                        DEB_CREDIT_APP_DATE_EXP = VALUES(DEB_CREDIT_APP_DATE_EXP),
                        DEB_AGREEMENT = VALUES(DEB_AGREEMENT),
                        DEB_AGREEMENT_DATE = VALUES(DEB_AGREEMENT_DATE),
                        DEB_AGREEMENT_DATE_EXP = VALUES(DEB_AGREEMENT_DATE_EXP),
                        DEB_STATEMENT_EMAIL = VALUES(DEB_STATEMENT_EMAIL),
                        DEB_INVOICE_EMAIL = VALUES(DEB_INVOICE_EMAIL),
                        DEB_GENERAL_EMAIL = VALUES(DEB_GENERAL_EMAIL),
                        ACCOUNTING_CODE = VALUES(ACCOUNTING_CODE),
                        ACCOUNTING_CODE2 = VALUES(ACCOUNTING_CODE2),
                        VENDORNO = VALUES(VENDORNO),
                        DEB_CONTACT_PERSON1 = VALUES(DEB_CONTACT_PERSON1),
                        DEB_CONTACT_PERSON2 = VALUES(DEB_CONTACT_PERSON2),
                        DEB_CONTACT_PERSON3 = VALUES(DEB_CONTACT_PERSON3),
                        FUELCATEGORY = VALUES(FUELCATEGORY),
                        TERM = VALUES(TERM),
                        TRADEDISC = VALUES(TRADEDISC),
                        INTEREST = VALUES(INTEREST),
                        OPENEDDATE = VALUES(OPENEDDATE),
                        serverip = VALUES(serverip),
                        serverport = VALUES(serverport),
                        serveruser = VALUES(serveruser),
                        serverpassword = COALESCE(VALUES(serverpassword), serverpassword),
                        serveraccount = VALUES(serveraccount),
                        altserverip = VALUES(altserverip),
                        altserverport = VALUES(altserverport),
                        altserveruser = VALUES(altserveruser),
                        altserverpassword = COALESCE(VALUES(altserverpassword), altserverpassword),
                        serversystem = VALUES(serversystem),
                        sageonlineimport = VALUES(sageonlineimport);";

                // This is an upsert: it creates the clients_info row when the client has none, and
                // otherwise overwrites every listed column. It depends on a unique key clash to
                // take the update path. Any request field left null is stored as an empty string,
                // not kept from the old row; a password sent back as the details' mask '********'
                // keeps the stored one.
                await conn.ExecuteAsync(infoSql, new
                {
                    DebCode = debCode,
                    DebName = debName,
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
                    request.CreditAppDate,
                    request.CreditAppDateExp,
                    Agreement = request.Agreement == "Y" ? "Y" : "N",
                    request.AgreementDate,
                    request.AgreementDateExp,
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
                    request.OpenedDate,
                    ServerIp = request.ServerIp ?? string.Empty,
                    request.ServerPort,
                    ServerUser = request.ServerUser ?? string.Empty,
                    ServerPassword = request.ServerPassword ?? string.Empty,
                    ServerAccount = request.ServerAccount ?? string.Empty,
                    AltServerIp = request.AltServerIp ?? string.Empty,
                    request.AltServerPort,
                    AltServerUser = request.AltServerUser ?? string.Empty,
                    AltServerPassword = request.AltServerPassword ?? string.Empty,
                    ServerSystem = request.ServerSystem ?? string.Empty,
                    SageOnlineImport = request.SageOnlineImport == "Y" ? "Y" : "N"
                }, tx);

                // 3. Sync Linked Age Groups
                var linkedIds = request.LinkedAgeGroups != null && request.LinkedAgeGroups.Any()
                    ? request.LinkedAgeGroups.Select(x => x.GroupId).ToList()
                    : request.LinkedAgeGroupIds;
                // A non-empty LinkedAgeGroups list takes precedence over the flat
                // LinkedAgeGroupIds and DefaultAgeGroupId fields. The default is then the first
                // entry flagged IsDefault, or null if none is flagged. For example, [{GroupId 4},
                // {GroupId 7, IsDefault}] gives ids [4, 7] and default 7. A null or empty list
                // falls back to the flat fields, which may themselves be null.
                var defaultId = request.LinkedAgeGroups != null && request.LinkedAgeGroups.Any()
                    ? request.LinkedAgeGroups.FirstOrDefault(x => x.IsDefault)?.GroupId
                    : request.DefaultAgeGroupId;

                // The helper gets the same connection and transaction, so its writes commit or
                // roll back together with the two statements above.
                await SyncClientAgeGroups(conn, debCode, linkedIds, defaultId, tx);

                // 4. Sync Email Contacts
                if (request.EmailContacts != null)
                {
                    // A null EmailContacts leaves contacts untouched, while an empty list is still
                    // passed to the helper. The helper takes statement, invoice and general
                    // e-mails in that order. It returns them as invoice, statement, general
                    // (Item1, Item2, Item3), which is why the assignments below map Item1 to
                    // InvoiceEmail.
                    var emails = await SyncClientEmailContactsAsync(conn, debCode, request.EmailContacts, request.StatementEmail, request.InvoiceEmail, request.GeneralEmail, tx);
                    // These assignments run after the clients_info upsert has stored the e-mails
                    // as sent. They therefore change only what the diff and the audit's
                    // post-change values see, not the row already written.
                    request.InvoiceEmail = emails.Item1;
                    request.StatementEmail = emails.Item2;
                    request.GeneralEmail = emails.Item3;
                }
                // Everything after this line runs on committed data. If the diff or LogAsync
                // throws, the catch still answers 500 and the changes stay in the database.
                tx.Commit();

                // Detailed Logging with Diffs
                var changedFields = new List<string>();

                // Each diff compares trimmed values case-insensitively, so a change of case or
                // padding alone is not reported. A null old value counts as empty, and an empty
                // old account number is reported as "set to" rather than "changed from".
                string preAccNum = (preChangeValues.ACCOUNTNUMBER ?? "").ToString().Trim();
                string newAccNum = (request.AccountNumber ?? "").Trim();
                if (!string.Equals(preAccNum, newAccNum, StringComparison.OrdinalIgnoreCase))
                {
                    changedFields.Add(string.IsNullOrEmpty(preAccNum) ? $"Account Number set to '{newAccNum}'" : $"Account Number changed from '{preAccNum}' to '{newAccNum}'");
                }

                // newName reuses debName, which was already trimmed and defaulted to empty.
                string preName = (preChangeValues.DEB_NAME ?? "").ToString().Trim();
                string newName = debName;
                if (!string.Equals(preName, newName, StringComparison.OrdinalIgnoreCase))
                {
                    changedFields.Add($"Name changed from '{preName}' to '{newName}'");
                }

                // A missing SUSPENDED value in the snapshot counts as "N", matching how the update
                // normalised the new flag.
                string preSusp = (preChangeValues.SUSPENDED ?? "N").ToString().Trim();
                string newSusp = request.Suspended == "Y" ? "Y" : "N";
                if (!string.Equals(preSusp, newSusp, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the direction of the change is recorded, since the flag has just two
                    // values.
                    changedFields.Add(newSusp == "Y" ? "Account suspended" : "Account reactivated");
                }

                // If the stored limit is null or cannot be converted, the swallowed exception
                // leaves 0. A new limit of 1500 is then logged as a change from R 0.00.
                decimal preCredit = 0m;
                try { if (preChangeValues.CREDITLIMIT != null) preCredit = Convert.ToDecimal(preChangeValues.CREDITLIMIT); } catch { }
                decimal newCredit = request.CreditLimit;
                // Decimal equality ignores scale, so 5000.5 and 5000.50 are not reported as a
                // change.
                if (preCredit != newCredit)
                {
                    // "R" is literal text. N2 formats with two decimals and the current culture's
                    // grouping, for example 12500 as "12,500.00" under a culture that groups with
                    // commas.
                    changedFields.Add($"Credit Limit changed from R {preCredit:N2} to R {newCredit:N2}");
                }

                // VAT and registration numbers come from the joined clients_info columns, which
                // are null when the client had no info row. Such a client shows as changed
                // whenever a non-empty value is now sent.
                string preVat = (preChangeValues.DEB_VAT_NO ?? "").ToString().Trim();
                string newVat = (request.DebVatNo ?? "").Trim();
                if (!string.Equals(preVat, newVat, StringComparison.OrdinalIgnoreCase))
                {
                    changedFields.Add($"VAT No changed from '{preVat}' to '{newVat}'");
                }

                string preReg = (preChangeValues.DEB_REG_NO ?? "").ToString().Trim();
                string newReg = (request.DebRegNo ?? "").Trim();
                if (!string.Equals(preReg, newReg, StringComparison.OrdinalIgnoreCase))
                {
                    changedFields.Add($"Reg No changed from '{preReg}' to '{newReg}'");
                }

                // For the e-mail entries only the new value is logged. After a contact sync, that
                // value is the one returned by the helper rather than the one sent.
                string preStEmail = (preChangeValues.DEB_STATEMENT_EMAIL ?? "").ToString().Trim();
                string newStEmail = (request.StatementEmail ?? "").Trim();
                if (!string.Equals(preStEmail, newStEmail, StringComparison.OrdinalIgnoreCase))
                {
                    changedFields.Add($"Statement Email changed to '{newStEmail}'");
                }

                string preInEmail = (preChangeValues.DEB_INVOICE_EMAIL ?? "").ToString().Trim();
                string newInEmail = (request.InvoiceEmail ?? "").Trim();
                if (!string.Equals(preInEmail, newInEmail, StringComparison.OrdinalIgnoreCase))
                {
                    changedFields.Add($"Invoice Email changed to '{newInEmail}'");
                }

                // A suspension change outranks all other changes in the action name. This
                // comparison is ordinal and case-sensitive, unlike the case-insensitive check
                // above.
                string actionType = "UPDATE_CLIENT";
                if (preSusp != newSusp)
                {
                    actionType = newSusp == "Y" ? "SUSPEND_CLIENT" : "UNSUSPEND_CLIENT";
                }

                // Entries are joined with "; ", for example "Name changed from 'A' to 'B'; Account
                // suspended". The generic sentence is used when none of the tracked fields
                // changed, even if untracked columns were rewritten.
                string details = changedFields.Count > 0 ? string.Join("; ", changedFields) : $"Updated Client Account '{debCode}' ({debName}).";
                // The audit receives the dynamic snapshot as pre-change values and the request
                // object as post-change values, including any e-mail fields rewritten by the
                // contact sync.
                await _auditService.LogAsync(entityName: "Client", entityId: debCode, action: actionType, httpContext: HttpContext, preChangeValues: preChangeValues, postChangeValues: request, details: details);

                // The body carries only a fixed message, not the updated record.
                return Ok(new { message = "Client account updated successfully." });
            }
            catch (Exception ex)
            {
                // Any exception from the snapshot query through the audit call ends here. Before
                // commit the transaction's disposal has rolled back the writes, and the exception
                // text is returned to the caller.
                return StatusCode(500, new { message = "Failed to update client account: " + ex.Message });
            }
        }
    }
}
