/*
 * Serves the client endpoints that toggle suspension, read client audit history, rename an account
 * code across every linked table, load lookup lists for the client screen and remove address-book
 * email contacts. Each endpoint opens its own connection from the connection factory and turns any
 * exception into a 500 response that carries the exception message. Account codes are trimmed and
 * usually upper-cased, then compared against TRIM of the stored column, so stored codes with
 * padding still match. The private helpers at the end check whether the client_email_contacts
 * table exists and build contact lists from the legacy invoice, statement and general email
 * fields, writing them into that table when it exists but holds no rows for the client.
 */
using Microsoft.AspNetCore.Mvc;
using System.Data;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ClientsController : ControllerBase
    {
        /// <summary>
        /// Flips a client's SUSPENDED flag between Y and N, writes the new value to both clients
        /// and clients_info, and records the before and after values in the audit log.
        /// </summary>
        [HttpPut("{code}/toggle-suspend")]
        public async Task<IActionResult> ToggleSuspend(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { error = "Account Code is required." });
            }

            // Upper-casing here lets codes sent in lower case match stored upper-case codes when
            // the column comparison is case-sensitive.
            string cleanCode = code.Trim().ToUpper();

            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // Query existing suspended state
                    string selectQuery = @"SELECT DEB_CODE, DEB_NAME, SUSPENDED FROM clients WHERE TRIM(DEB_CODE) = @Code LIMIT 1";
                    dynamic? current = await connection.QueryFirstOrDefaultAsync<dynamic>(selectQuery, new { Code = cleanCode });

                    if (current == null)
                    {
                        return NotFound(new { error = $"Client '{cleanCode}' was not found." });
                    }

                    // A NULL flag counts as "N", so a client that has never been suspended becomes
                    // suspended on its first toggle.
                    string currentSuspended = (string)current.SUSPENDED ?? "N";
                    // Only a stored "Y" (any case) turns into "N"; "N", NULL or any other value
                    // becomes "Y". For example, "y" gives "N" and "" gives "Y".
                    string newSuspended = string.Equals(currentSuspended, "Y", StringComparison.OrdinalIgnoreCase) ? "N" : "Y";

                    // Update clients table
                    string updateQuery1 = @"UPDATE clients SET SUSPENDED = @Suspended WHERE TRIM(DEB_CODE) = @Code;";
                    // The two updates run as separate statements with no transaction, so if the
                    // second fails after the first succeeds, clients keeps the new flag while
                    // clients_info keeps the old one.
                    await connection.ExecuteAsync(updateQuery1, new { Suspended = newSuspended, Code = cleanCode });

                    // Update clients_info table
                    string updateQuery2 = @"UPDATE clients_info SET DEB_SUSPENDED = @Suspended WHERE TRIM(DEB_CODE) = @Code;";
                    await connection.ExecuteAsync(updateQuery2, new { Suspended = newSuspended, Code = cleanCode });

                    // The same new value picks both the audit action code and the wording used in
                    // the audit details and in the response message.
                    string action = newSuspended == "Y" ? "SUSPEND_CLIENT" : "UNSUSPEND_CLIENT";
                    string verb = newSuspended == "Y" ? "Suspended" : "Unsuspended/Reactivated";

                    // Log Audit
                    await _auditService.LogAsync("Client", cleanCode, action, HttpContext, 
                        new { DeptCode = cleanCode, DeptSuspended = currentSuspended }, 
                        new { DeptCode = cleanCode, DeptSuspended = newSuspended }, 
                        $"{verb} Client Account '{cleanCode}' ({current.DEB_NAME}).");

                    return Ok(new { deptCode = cleanCode, suspended = newSuspended, message = $"Client '{cleanCode}' {verb.ToLower()} successfully." });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to toggle client suspended status: " + ex.Message });
            }
        }

        /// <summary>
        /// Returns the newest client audit entries across all clients, newest first, with NULL
        /// details returned as an empty string.
        /// </summary>
        [HttpGet("audits")]
        public async Task<IActionResult> GetAllClientAudits([FromQuery] int limit = 100)
        {
            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    string query = @"
                    SELECT 
                        id AS Id,
                        entity_id AS EntityId,
                        action AS Action,
                        changed_by_user_code AS ChangedByUserCode,
                        changed_by_user_name AS ChangedByUserName,
                        pre_change_values AS PreChangeValues,
                        post_change_values AS PostChangeValues,
                        created_at AS CreatedAt,
                        COALESCE(details, '') AS Details
                    FROM audit_logs
                    WHERE entity_name = 'Client'
                    ORDER BY created_at DESC
                    LIMIT @Limit;";

                    // The requested limit is capped at 500, so limit=1000 returns at most 500 rows
                    // and the default returns 100.
                    var results = await connection.QueryAsync<dynamic>(query, new { Limit = Math.Min(limit, 500) });
                    return Ok(results);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to fetch client screen audit logs: " + ex.Message });
            }
        }

        /// <summary>
        /// Returns up to 100 audit entries for one client, newest first.
        /// </summary>
        [HttpGet("{code}/audits")]
        public async Task<IActionResult> GetClientAudits(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { error = "Account Code is required." });
            }

            // Unlike the other endpoints, the code here is only trimmed, not upper-cased.
            string cleanCode = code.Trim();

            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    string query = @"
                    SELECT 
                        id AS Id,
                        entity_id AS EntityId,
                        action AS Action,
                        changed_by_user_code AS ChangedByUserCode,
                        changed_by_user_name AS ChangedByUserName,
                        pre_change_values AS PreChangeValues,
                        post_change_values AS PostChangeValues,
                        created_at AS CreatedAt,
                        COALESCE(details, '') AS Details
                    FROM audit_logs
                    WHERE entity_name = 'Client' AND (entity_id = @Code OR details LIKE @CodeLike)
                    ORDER BY created_at DESC
                    LIMIT 100;";

                    // The LIKE pattern also matches entries whose details merely mention the code.
                    // This includes REPLACE_CODE entries, which are logged under the new code but
                    // name the old one, so they show up for both codes. A short code such as "AB"
                    // also matches details that mention "ABC".
                    var results = await connection.QueryAsync<dynamic>(query, new { Code = cleanCode, CodeLike = $"%{cleanCode}%" });
                    return Ok(results);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to fetch client audit logs: " + ex.Message });
            }
        }

        /// <summary>
        /// Renames a client's account code in every table that refers to it, all inside one
        /// transaction, then writes an audit entry. It returns 404 if the old code is unknown and
        /// 409 if the new code already belongs to a client.
        /// </summary>
        [HttpPost("{code}/replace-code")]
        public async Task<IActionResult> ReplaceAccountCode(string code, [FromBody] ReplaceClientCodeRequest request)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { error = "Current Account Code is required." });
            }

            if (string.IsNullOrWhiteSpace(request.NewCode))
            {
                return BadRequest(new { error = "New Account Code is required." });
            }

            // Both codes are normalized the same way before they are compared, so " ab1 " and
            // "AB1" count as the same code and are rejected.
            string oldCode = code.Trim().ToUpper();
            string newCode = request.NewCode.Trim().ToUpper();

            if (oldCode == newCode)
            {
                return BadRequest(new { error = "New account code must be different from current code." });
            }

            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // The connection must be open before BeginTransaction. Every command below
                    // passes tx so that it runs inside this transaction.
                    connection.Open();
                    using IDbTransaction tx = connection.BeginTransaction();

                    // 1. Verify old code exists
                    int countOld = await connection.ExecuteScalarAsync<int>(
                        "SELECT COUNT(1) FROM clients WHERE TRIM(DEB_CODE) = @Code;", 
                        new { Code = oldCode }, tx);
                    
                    // Returning here without Commit leaves the transaction uncommitted, and
                    // disposing it rolls back. Nothing has been written at this point anyway.
                    if (countOld == 0)
                    {
                        return NotFound(new { error = $"Current client account '{oldCode}' was not found." });
                    }

                    // 2. Verify new code is not in use
                    int countNew = await connection.ExecuteScalarAsync<int>(
                        "SELECT COUNT(1) FROM clients WHERE TRIM(DEB_CODE) = @Code;", 
                        new { Code = newCode }, tx);
                    
                    if (countNew > 0)
                    {
                        return Conflict(new { error = $"Account code '{newCode}' is already taken by another client." });
                    }

                    // 3. Update clients table
                    await connection.ExecuteAsync(
                        "UPDATE clients SET DEB_CODE = @NewCode WHERE TRIM(DEB_CODE) = @OldCode;", 
                        new { NewCode = newCode, OldCode = oldCode }, transaction: tx);

                    // 4. Update clients_info table
                    await connection.ExecuteAsync(
                        "UPDATE clients_info SET DEB_CODE = @NewCode WHERE TRIM(DEB_CODE) = @OldCode;", 
                        new { NewCode = newCode, OldCode = oldCode }, transaction: tx);

                    // 5. Update client_age_analysis_links table
                    await connection.ExecuteAsync(
                        "UPDATE client_age_analysis_links SET deb_code = @NewCode WHERE TRIM(deb_code) = @OldCode;", 
                        new { NewCode = newCode, OldCode = oldCode }, transaction: tx);

                    // 6. Update clientlinkgroup table
                    await connection.ExecuteAsync(
                        "UPDATE clientlinkgroup SET DEB_CODE = @NewCode WHERE TRIM(DEB_CODE) = @OldCode;", 
                        new { NewCode = newCode, OldCode = oldCode }, transaction: tx);

                    // 7. Update contracts table
                    await connection.ExecuteAsync(
                        "UPDATE contracts SET DEBCODE = @NewCode WHERE TRIM(DEBCODE) = @OldCode;", 
                        new { NewCode = newCode, OldCode = oldCode }, transaction: tx);

                    // 8. Update contract_tonnage_allocations table
                    try
                    {
                        // Any error from this table is swallowed, so the rename goes on and
                        // commits without it.
                        await connection.ExecuteAsync(
                            "UPDATE contract_tonnage_allocations SET client_code = @NewCode WHERE TRIM(client_code) = @OldCode;", 
                            new { NewCode = newCode, OldCode = oldCode }, transaction: tx);
                    }
                    catch
                    {
                        // Failures on this table are ignored
                    }

                    // 9. Update subgeneralinfo table linked references
                    await connection.ExecuteAsync(
                        "UPDATE subgeneralinfo SET DIESELLINKACCOUNT = @NewCode WHERE TRIM(DIESELLINKACCOUNT) = @OldCode;", 
                        new { NewCode = newCode, OldCode = oldCode }, transaction: tx);

                    // A client code can appear as either of two link accounts on subgeneralinfo
                    // rows, so both columns are rewritten.
                    await connection.ExecuteAsync(
                        "UPDATE subgeneralinfo SET MAINTENANCELINKACCOUNT = @NewCode WHERE TRIM(MAINTENANCELINKACCOUNT) = @OldCode;", 
                        new { NewCode = newCode, OldCode = oldCode }, transaction: tx);

                    // 10. Update client_email_contacts table
                    bool hasAddressBookTable = await HasClientEmailContactsTableAsync(connection, tx);
                    // The table-existence check is passed tx so that it runs on the same
                    // transaction as the updates. The address book is only updated when the table
                    // is present.
                    if (hasAddressBookTable)
                    {
                        await connection.ExecuteAsync(
                            "UPDATE client_email_contacts SET deb_code = @NewCode WHERE TRIM(deb_code) = @OldCode;", 
                            new { NewCode = newCode, OldCode = oldCode }, transaction: tx);
                    }

                    // The audit entry is written after the commit, outside the transaction, so a
                    // failure while logging returns 500 even though the rename is already saved.
                    tx.Commit();

                    // Log Audit
                    await _auditService.LogAsync("Client", newCode, "REPLACE_CODE", HttpContext, null, null, 
                        $"Replaced Client Account Code from '{oldCode}' to '{newCode}' across all database tables.");

                    return Ok(new { oldCode, newCode, message = $"Account Code successfully replaced from '{oldCode}' to '{newCode}' across all database records." });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to replace client account code: " + ex.Message });
            }
        }

        /// <summary>
        /// Loads four lookup lists for the client screen in a single response: client types, active
        /// age-analysis groups, document templates and up to 500 non-suspended sub-general
        /// accounts.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // Dapper fills value tuples by column position, so each SELECT lists its
                    // columns in the same order as the tuple fields.
                    var clientTypes = await connection.QueryAsync<(int NUMBER, string DESCRIPTION)>(
                        "SELECT NUMBER, DESCRIPTION FROM clienttypes ORDER BY NUMBER ASC;");

                    var ageGroups = await connection.QueryAsync<(int Id, string Code, string Name)>(
                        "SELECT id, group_code, group_name FROM client_age_analysis_groups WHERE is_active = 1 ORDER BY group_name ASC;");

                    var templates = await connection.QueryAsync<(int Autono, string Name, string Type)>(
                        "SELECT autono, name, template_type FROM document_templates ORDER BY name ASC;");

                    // A NULL SUSPENDED counts as not suspended. Names are trimmed, sorted by name
                    // and capped at 500 rows.
                    var subGeneralAccounts = await connection.QueryAsync<(string CrNumber, string CrName)>(
                        "SELECT TRIM(CRNUMBER) AS CrNumber, TRIM(CRNAME) AS CrName FROM subgeneralinfo WHERE COALESCE(SUSPENDED, 'N') = 'N' ORDER BY CRNAME ASC LIMIT 500;");

                    // Each client type is sent under two pairs of property names,
                    // TypeId/TypeDescription and Number/Description, carrying the same values.
                    return Ok(new
                    {
                        clientTypes = clientTypes.Select(t => new { TypeId = t.NUMBER, TypeDescription = t.DESCRIPTION, Number = t.NUMBER, Description = t.DESCRIPTION }).ToList(),
                        ageGroups = ageGroups.Select(g => new { Id = g.Id, Code = g.Code, Name = g.Name }).ToList(),
                        templates = templates.Select(t => new { Autono = t.Autono, Name = t.Name, Type = t.Type }).ToList(),
                        subGeneralAccounts = subGeneralAccounts.Select(s => new { CrNumber = s.CrNumber, CrName = s.CrName }).ToList()
                    });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to load client lookups: " + ex.Message });
            }
        }

        /// <summary>
        /// Deletes one address-book contact for a client and returns the client's remaining
        /// contacts.
        /// </summary>
        [HttpDelete("{code}/email-contacts/{id:int}")]
        public async Task<IActionResult> DeleteClientEmailContact(string code, int id)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { error = "Account Code is required." });
            }

            string cleanCode = code.Trim().ToUpperInvariant();

            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // A database without the address-book table gets 400 rather than an error from
                    // the DELETE.
                    bool hasTable = await HasClientEmailContactsTableAsync(connection);
                    if (!hasTable)
                    {
                        return BadRequest(new { error = "Client Email Address Book table is not yet initialized on this database." });
                    }

                    // The row is read before it is deleted so that the audit entry can record its
                    // old values. Matching on both id and code stops an id that belongs to another
                    // client from being touched.
                    var existing = await connection.QueryFirstOrDefaultAsync<ClientEmailContactDto>(@"
                    SELECT id AS Id, deb_code AS DebCode, contact_name AS ContactName, email AS Email
                    FROM client_email_contacts
                    WHERE id = @Id AND TRIM(deb_code) = @DebCode
                    LIMIT 1;", new { Id = id, DebCode = cleanCode });

                    // Deleting an id that does not exist removes nothing and the request still
                    // succeeds.
                    await connection.ExecuteAsync(@"
                    DELETE FROM client_email_contacts
                    WHERE id = @Id AND TRIM(deb_code) = @DebCode;", new
                    {
                        Id = id,
                        DebCode = cleanCode
                    });

                    // Runs after the delete so that it works from the address book as it now
                    // stands.
                    await SyncLegacyClientEmailColumnsFromAddressBookAsync(connection, cleanCode);

                    // All legacy fields are passed as null, so no fallback contacts are built or
                    // seeded. If the last contact was just removed, items comes back empty.
                    var contacts = await GetClientEmailContactsWithFallbackAsync(
                        connection,
                        cleanCode,
                        null,
                        null,
                        null,
                        null);

                    // An audit entry is written only when a row actually matched.
                    if (existing != null)
                    {
                        await _auditService.LogAsync("Client", cleanCode, "DELETE_EMAIL_CONTACT", HttpContext, existing, null,
                            $"Removed email contact '{existing.Email}' from Client Address Book '{cleanCode}'.");
                    }

                    return Ok(new
                    {
                        deptCode = cleanCode,
                        items = contacts,
                        message = "Contact removed from client address book."
                    });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to remove client email contact: " + ex.Message });
            }
        }

        /// <summary>
        /// Reports whether client_email_contacts exists in the current MySQL schema. The table name
        /// is compared in lower case, and tx lets the check run inside a caller's transaction.
        /// </summary>
        private static async Task<bool> HasClientEmailContactsTableAsync(IDbConnection connection, IDbTransaction? tx = null)
        {
            try
            {
                const string sql = @"
                    SELECT COUNT(*)
                    FROM INFORMATION_SCHEMA.TABLES
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND LOWER(TABLE_NAME) = 'client_email_contacts';";

                int count = await connection.ExecuteScalarAsync<int>(sql, transaction: tx);
                return count > 0;
            }
            catch
            {
                // Any failure of the schema query is treated as "table absent", which sends
                // callers down their legacy or 400 paths.
                return false;
            }
        }

        /// <summary>
        /// Turns the legacy email fields into contact records that are not saved. Each field may
        /// hold several addresses separated by ';' or ','.
        /// </summary>
        private static List<ClientEmailContactDto> BuildFallbackContactsFromLegacyFields(
            string debCode,
            string invoiceEmail,
            string statementEmail,
            string generalEmail,
            string contactPerson1)
        {
            var result = new List<ClientEmailContactDto>();
            // Addresses are de-duplicated without regard to case across all three fields, so an
            // address keeps the role of the first field it appears in.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            char[] sep = [';', ','];

            // The contact person's name is attached only to the first address added. Every later
            // address gets a null name.
            string primaryName = string.IsNullOrWhiteSpace(contactPerson1) ? null : contactPerson1.Trim();
            bool usedPrimaryName = false;
            // Ids count down from -1, which tells these records apart from database rows. For
            // example, invoice "e1;e2", statement "E1" and general "e3" give e1 (-1, Invoices,
            // default Y, named), e2 (-2, Invoices, Y) and e3 (-3, General, N), and E1 is skipped.
            int syntheticId = -1;

            void Add(string raw, string roleLabel, string defaultInvoice)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return;
                }

                var pieces = raw.Split(sep, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                foreach (string piece in pieces)
                {
                    string clean = piece.Trim();
                    if (!string.IsNullOrWhiteSpace(clean) && seen.Add(clean))
                    {
                        string name = null;
                        if (!usedPrimaryName)
                        {
                            name = primaryName;
                            usedPrimaryName = true;
                        }

                        result.Add(new ClientEmailContactDto
                        {
                            Id = syntheticId--,
                            DebCode = debCode,
                            ContactName = name,
                            Email = clean,
                            RoleLabel = roleLabel,
                            RecipientType = "TO",
                            IsDefaultInvoice = defaultInvoice
                        });
                    }
                }
            }

            // Invoice addresses are added first, so they are the only ones marked as the default
            // invoice and the first one takes the contact name.
            Add(invoiceEmail, "Invoices", "Y");
            Add(statementEmail, "Statements", "N");
            Add(generalEmail, "General", "N");

            return result;
        }

        /// <summary>
        /// Returns a client's address-book contacts. It falls back to the legacy fields when the
        /// table is missing, and seeds the table from those fields when it exists but has no rows
        /// for the client.
        /// </summary>
        private static async Task<List<ClientEmailContactDto>> GetClientEmailContactsWithFallbackAsync(
            IDbConnection connection,
            string debCode,
            string invoiceEmail,
            string statementEmail,
            string generalEmail,
            string contactPerson1)
        {
            bool hasTable = await HasClientEmailContactsTableAsync(connection);
            // Without the table the legacy-based list is returned as is, with negative ids and
            // nothing written.
            if (!hasTable)
            {
                return BuildFallbackContactsFromLegacyFields(debCode, invoiceEmail, statementEmail, generalEmail, contactPerson1);
            }

            // Blank role, recipient type and default-invoice values come back as Invoices, TO and
            // Y. Rows are sorted with default-invoice contacts first, then TO recipients, then by
            // id.
            var result = (await connection.QueryAsync<ClientEmailContactDto>(@"
                SELECT
                    id AS Id,
                    TRIM(deb_code) AS DebCode,
                    contact_name AS ContactName,
                    TRIM(email) AS Email,
                    COALESCE(NULLIF(TRIM(role_label), ''), 'Invoices') AS RoleLabel,
                    UPPER(COALESCE(NULLIF(TRIM(recipient_type), ''), 'TO')) AS RecipientType,
                    UPPER(COALESCE(NULLIF(TRIM(is_default_invoice), ''), 'Y')) AS IsDefaultInvoice
                FROM client_email_contacts
                WHERE TRIM(deb_code) = @Code
                ORDER BY (UPPER(COALESCE(is_default_invoice, 'N')) = 'Y') DESC,
                         (UPPER(COALESCE(recipient_type, 'TO')) = 'TO') DESC,
                         id ASC;", new { Code = debCode })).ToList();

            if (result.Count == 0)
            {
                // Seeding only happens when at least one legacy email field holds text. Otherwise
                // an empty list is returned.
                if (!string.IsNullOrWhiteSpace(invoiceEmail) || !string.IsNullOrWhiteSpace(statementEmail) || !string.IsNullOrWhiteSpace(generalEmail))
                {
                    var fallback = BuildFallbackContactsFromLegacyFields(debCode, invoiceEmail, statementEmail, generalEmail, contactPerson1);
                    if (fallback.Count > 0)
                    {
                        foreach (var c in fallback)
                        {
                            // The negative Id is not inserted, so the database assigns real ids.
                            // INSERT IGNORE skips rows MySQL rejects with an ignorable error, such
                            // as a duplicate key, instead of failing.
                            await connection.ExecuteAsync(@"
                            INSERT IGNORE INTO client_email_contacts
                                (deb_code, contact_name, email, role_label, recipient_type, is_default_invoice)
                            VALUES
                                (@DebCode, @ContactName, @Email, @RoleLabel, @RecipientType, @IsDefaultInvoice);", c);
                        }

                        // Reading back after the inserts replaces the negative ids with the stored
                        // ids and applies the same defaults and order as the first query.
                        var inserted = await connection.QueryAsync<ClientEmailContactDto>(@"
                        SELECT
                            id AS Id,
                            TRIM(deb_code) AS DebCode,
                            contact_name AS ContactName,
                            TRIM(email) AS Email,
                            COALESCE(NULLIF(TRIM(role_label), ''), 'Invoices') AS RoleLabel,
                            UPPER(COALESCE(NULLIF(TRIM(recipient_type), ''), 'TO')) AS RecipientType,
                            UPPER(COALESCE(NULLIF(TRIM(is_default_invoice), ''), 'Y')) AS IsDefaultInvoice
                        FROM client_email_contacts
                        WHERE TRIM(deb_code) = @Code
                        ORDER BY (UPPER(COALESCE(is_default_invoice, 'N')) = 'Y') DESC,
                                 (UPPER(COALESCE(recipient_type, 'TO')) = 'TO') DESC,
                                 id ASC;", new { Code = debCode });

                        result = inserted.ToList();
                    }
                }
            }

            return result;
        }
    }
}
