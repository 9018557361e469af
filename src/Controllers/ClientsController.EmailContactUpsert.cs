/*
 * Saves one email contact to a client's address book. The request fields are checked and
 * normalized first. If the request carries a positive id, the row with that id under the account
 * is updated; otherwise a new row is inserted, and a duplicate key turns the insert into an
 * update. On the same connection it then syncs the legacy columns, reloads the contacts, writes an
 * audit entry and returns the refreshed list, turning any exception into a 500.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class ClientsController : ControllerBase
{
    [HttpPost("upsert-email-contact")]
    public async Task<IActionResult> UpsertClientEmailContactAsync(string code, [FromBody] UpsertClientEmailContactRequest request)
    {
        if (string.IsNullOrWhiteSpace(code)) return BadRequest(new { error = "Account Code is required." });

        // The code is trimmed and uppercased so it matches the TRIM(deb_code) comparison; for
        // example " ab12 " becomes "AB12".
        string normalizedCode = code.Trim().ToUpperInvariant();
        string normalizedEmail = request?.Email?.Trim() ?? string.Empty;
        // The only format check is that an '@' is present, so "a@b" is accepted.
        if (string.IsNullOrWhiteSpace(normalizedEmail) || !normalizedEmail.Contains('@'))
        {
            return BadRequest(new { error = "Please enter a valid email address." });
        }

        // A blank name becomes null, so the COALESCE in the insert path keeps the stored name on a
        // duplicate.
        string? normalizedName = string.IsNullOrWhiteSpace(request?.ContactName) ? null : request.ContactName.Trim();
        // A blank role label defaults to "Invoices".
        string normalizedRoleLabel = string.IsNullOrWhiteSpace(request?.RoleLabel) ? "Invoices" : request.RoleLabel.Trim();
        
        // Normalize recipient type (TO/CC) and default-invoice flag (Y/N)
        string normalizedRecipientType = string.Equals(request?.RecipientType?.Trim(), "CC", StringComparison.OrdinalIgnoreCase) ? "CC" : "TO";
        // Any value other than "N", including a missing one, becomes "Y"; likewise anything other
        // than "CC" becomes "TO".
        string normalizedIsDefault = string.Equals(request?.IsDefaultInvoice?.Trim(), "N", StringComparison.OrdinalIgnoreCase) ? "N" : "Y";

        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // Detect missing table and report it
            bool tableExists = await HasClientEmailContactsTableAsync(conn);
            if (!tableExists)
            {
                // A missing table gives a 400 rather than a 500.
                return BadRequest(new { error = "Client Email Address Book table is not yet initialized on this database." });
            }

            // An id of zero, a negative id or no id at all takes the insert path.
            if (request?.Id.HasValue == true && request.Id.Value > 0)
            {
                // Because the WHERE clause also matches deb_code, an id belonging to another
                // account updates no rows, and the request still returns Ok.
                await conn.ExecuteAsync(@"
                        UPDATE client_email_contacts
                        SET contact_name = @ContactName,
                            email = @Email,
                            role_label = @RoleLabel,
                            recipient_type = @RecipientType,
                            is_default_invoice = @IsDefaultInvoice
                        WHERE id = @Id AND TRIM(deb_code) = @DebCode;",
                    new { Id = request.Id.Value, DebCode = normalizedCode, ContactName = normalizedName, Email = normalizedEmail, RoleLabel = normalizedRoleLabel, RecipientType = normalizedRecipientType, IsDefaultInvoice = normalizedIsDefault });
            }
            else
            {
                // Email is left out of the duplicate-key update list, so on a conflict the stored
                // email stays the same and the other fields are overwritten.
                await conn.ExecuteAsync(@"
                        INSERT INTO client_email_contacts
                            (deb_code, contact_name, email, role_label, recipient_type, is_default_invoice)
                        VALUES
                            (@DebCode, @ContactName, @Email, @RoleLabel, @RecipientType, @IsDefaultInvoice)
                        ON DUPLICATE KEY UPDATE
                            contact_name = COALESCE(VALUES(contact_name), contact_name),
                            role_label = VALUES(role_label),
                            recipient_type = VALUES(recipient_type),
                            is_default_invoice = VALUES(is_default_invoice);",
                    new { DebCode = normalizedCode, ContactName = normalizedName, Email = normalizedEmail, RoleLabel = normalizedRoleLabel, RecipientType = normalizedRecipientType, IsDefaultInvoice = normalizedIsDefault });
            }

            // Sync legacy client email columns from the address book
            await SyncLegacyClientEmailColumnsFromAddressBookAsync(conn, normalizedCode);
            // The list is reloaded after the sync so the response shows the rows as stored.
            var updatedContacts = await GetClientEmailContactsWithFallbackAsync(conn, normalizedCode, null, null, null, null);
            
            await _auditService.LogAsync(
                "Client",
                normalizedCode,
                "UPSERT_EMAIL_CONTACT",
                HttpContext,
                postChangeValues: new { Email = normalizedEmail, Name = normalizedName, RoleLabel = normalizedRoleLabel, RecipientType = normalizedRecipientType, IsDefault = normalizedIsDefault },
                details: $"Saved email contact '{normalizedEmail}' ({normalizedRecipientType}, Auto-Invoice: {normalizedIsDefault}) to Client Address Book '{normalizedCode}'.");

            return Ok(new { Code = normalizedCode, Contacts = updatedContacts, Message = $"Saved {normalizedEmail} to client address book." });
        }
        catch (Exception ex)
        {
            // The exception message is passed to the caller in the error body.
            return StatusCode(500, new { error = "Failed to save client email contact: " + ex.Message });
        }
    }
}
