/*
 * Holds the request and response shapes the suppliers controller binds from JSON bodies or fills
 * from query rows, plus one endpoint that saves a supplier's API access credentials.
 * SaveApiAccessInfo checks the route code and body, upper-cases and trims the inputs, and turns
 * the port text into a number or null. It then runs one INSERT ... ON DUPLICATE KEY UPDATE, so the
 * same call both creates and changes the row. After that it writes an audit entry and answers with
 * the record read back through GetSupplierApiAccessInfo. Any exception along the way becomes a 500
 * response.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class SuppliersController : ControllerBase
{
    public partial class SavePortalUserRequest
    {
        public string ContactName { get; set; }
        public string CellNo { get; set; }
        /// <summary>
        /// Defaults to true, so a portal user sent without this flag is saved as active rather than
        /// inactive.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public bool ResetPassword { get; set; }
    }

    public class ChangePortalUserPasswordRequest
    {
        public string NewPassword { get; set; } = string.Empty;
        public bool ForceResetOnLogin { get; set; }
    }

    public class SupplierLinkedAgeGroupDto
    {
        public int GroupId { get; set; }
        public string GroupCode { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
    }
    public class UpdateSupplierAgeGroupsRequest
    {
        /// <summary>
        /// GroupIds, LinkedGroupIds and LinkedAgeGroupIds are alternative names for the same input;
        /// GetNormalizedGroupIds below picks one of them.
        /// </summary>
        public List<int> GroupIds { get; set; }
        public List<int> LinkedGroupIds { get; set; }
        public List<int> LinkedAgeGroupIds { get; set; }
        public int? DefaultGroupId { get; set; }
        public int? DefaultAgeGroupId { get; set; }

        /// <summary>
        /// Returns the first non-empty list in the order GroupIds, LinkedGroupIds,
        /// LinkedAgeGroupIds. For example, GroupIds = [] and LinkedGroupIds = [3, 5] gives [3, 5].
        /// The list that is returned is the request's own instance, not a copy. When all three are
        /// null or empty, the result is a new empty list, so a caller cannot tell "no groups" apart
        /// from "field not sent".
        /// </summary>
        public List<int> GetNormalizedGroupIds()
        {
            if (GroupIds != null && GroupIds.Any()) return GroupIds;
            if (LinkedGroupIds != null && LinkedGroupIds.Any()) return LinkedGroupIds;
            if (LinkedAgeGroupIds != null && LinkedAgeGroupIds.Any()) return LinkedAgeGroupIds;
            return new List<int>();
        }

        public int? GetNormalizedDefaultGroupId()
        {
            // DefaultGroupId wins whenever it has a value. DefaultGroupId = 2 with
            // DefaultAgeGroupId = 7 gives 2, and DefaultGroupId = null with DefaultAgeGroupId = 7
            // gives 7.
            return DefaultGroupId ?? DefaultAgeGroupId;
        }
    }

    public class BankApprovalDto
    {
        public int Id { get; set; }
        public string CrNumber { get; set; } = string.Empty;
        public string SupplierName { get; set; }
        public int? SubTypes { get; set; }
        public string OldBankName { get; set; }
        public string OldBranchName { get; set; }
        public string OldBranchCode { get; set; }
        public string OldAccountNo { get; set; }
        public string NewBankName { get; set; } = string.Empty;
        public string NewBranchName { get; set; }
        public string NewBranchCode { get; set; }
        public string NewAccountNo { get; set; } = string.Empty;
        /// <summary>
        /// Starts as "PENDING" unless the mapper or query sets another status.
        /// </summary>
        public string Status { get; set; } = "PENDING";
        public DateTime RequestedAt { get; set; }
        public string RequestedBy { get; set; } = string.Empty;
        public string RequestReason { get; set; }
        public string ReviewedBy { get; set; }
        public DateTime? ReviewedAt { get; set; }
        public string ReviewNotes { get; set; }
    }

    public class SupplierEmailDto
    {
        public int AutoNo { get; set; }
        public int MailType { get; set; }
        public string DivisionName { get; set; } = string.Empty;
        public string MailName { get; set; }
        public string MailAddress { get; set; }
    }

    public class SupplierComplianceDocDto
    {
        public int SliNumber { get; set; }
        public int SlgNumber { get; set; }
        public string Description { get; set; }
        public DateTime? CaptureDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string UserCode { get; set; }
        /// <summary>
        /// Only a plain flag here; whatever fills the DTO decides whether the document counts as
        /// expired.
        /// </summary>
        public bool IsExpired { get; set; }
    }

    public class AuditLogItemDto
    {
        public long Id { get; set; }
        public string Action { get; set; } = string.Empty;
        public string ChangedByUserCode { get; set; } = string.Empty;
        public string ChangedByUserName { get; set; } = string.Empty;
        public string PreChangeValues { get; set; }
        public string PostChangeValues { get; set; }
        public string Details { get; set; }
        public DateTime CreatedAt { get; set; }
    }
    public class SaveSupplierRequest
    {
        public int SubTypes { get; set; }
        public int? GroupNo { get; set; }
        public string CrNumber { get; set; } = string.Empty;
        public string CrName { get; set; } = string.Empty;
        public string ContactPerson { get; set; }
        public string RegNo { get; set; }
        public string VatNo { get; set; }
        public string AccountingCode { get; set; }
        public string AccountingCode2 { get; set; }
        public string TelNo1 { get; set; }
        public string TelNo2 { get; set; }
        public string FaxNo { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string Address4 { get; set; }
        public string AddressCode { get; set; }
        public string Postal1 { get; set; }
        public string Postal2 { get; set; }
        public string Postal3 { get; set; }
        public string Postal4 { get; set; }
        public string PostalCode { get; set; }
        public decimal? MonthlyCreditLimit { get; set; }
        public decimal? TotalCreditLimit { get; set; }
        public int? PaymentTerms { get; set; }
        public string BankName { get; set; }
        public string BranchName { get; set; }
        public string BranchCode { get; set; }
        public string AccountNo { get; set; }
        public string BankChangeReason { get; set; }
        /// <summary>
        /// Defaults to "N", so a save request that leaves out Suspended leaves the supplier
        /// unsuspended.
        /// </summary>
        public string Suspended { get; set; } = "N";
        public short? DieselPriceType { get; set; }
        public decimal? DieselCustomPrice { get; set; }
        public short? LoadPriceType { get; set; }
        public short? MainPriceType { get; set; }
        public string DieselAllow { get; set; }
        public string AllowMaintenance { get; set; }
        public string AutoMailDieselStatement { get; set; }
        public string DieselLinkAccount { get; set; }
        public string MaintenanceLinkAccount { get; set; }
        public decimal? UpfrontCreditLimit { get; set; }
        public string DclArrangement { get; set; }
        public decimal? DclPerc { get; set; }
        public string InterCompanyOwnFleet { get; set; }
        public string FinDoNotImport { get; set; }
        public string DieselRtsFinImport { get; set; }
        public string MaintenanceRtsFinImport { get; set; }
        /// <summary>
        /// LinkedAgeGroupIds and DefaultAgeGroupId carry the age group links inside a full supplier
        /// save, next to the separate UpdateSupplierAgeGroupsRequest.
        /// </summary>
        public List<int> LinkedAgeGroupIds { get; set; }
        public int? DefaultAgeGroupId { get; set; }
        public List<SuppliersController.SupplierEmailDto> Emails { get; set; }
        public string SubWebAccess { get; set; }
        /// <summary>
        /// Nested portal users use SavePortalUserRequest, so each one without IsActive in the JSON
        /// arrives as active.
        /// </summary>
        public List<SuppliersController.SavePortalUserRequest> PortalUsers { get; set; }
        public int? FuelmanProcess { get; set; }
        public string FuelmanPrintSlipPrice { get; set; }
        public decimal? ExtraLimit { get; set; }
    }

    public class ReviewBankingRequest
    {
        public string Notes { get; set; }
    }
    public class SupplierApiAccessInfoDto
    {
        public int ApiType { get; set; }
        public string ApiTypeName { get; set; }
        public string CrNumber { get; set; } = string.Empty;
        public string SupplierCode { get; set; }
        public string Url { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Filled from the stored row when read. SaveApiAccessInfo treats the literal
        /// eight-asterisk value as "unchanged" when it comes back in a save.
        /// </summary>
        public string Password { get; set; }
        public string AccountNo { get; set; }
        public string WebServerUrl { get; set; }
        public string WebServerUsername { get; set; }
        public string WebServerKey { get; set; }
        public string WebServerPassword { get; set; }
    }

    public class SaveSupplierApiAccessInfoRequest
    {
        public int ApiType { get; set; }
        public string CrNumber { get; set; }
        public string SupplierCode { get; set; }
        public string Url { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string AccountNo { get; set; }
        public string WebServerUrl { get; set; }
        public string WebServerUsername { get; set; }
        public string WebServerKey { get; set; }
        public string WebServerPassword { get; set; }
    }

    public class ApiTypeLookupDto
    {
        public int ApiType { get; set; }
        public int apino { get; set; }
        public string ApiName { get; set; } = string.Empty;
        public string apidesc { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Yes" when the query does not set it.
        /// </summary>
        public string Display { get; set; } = "Yes";
    }

    /// <summary>Save API access credentials for a supplier. PK = (crnumber, apitype).</summary>
    [HttpPost("{code}/api-access-info")]
    public async Task<IActionResult> SaveApiAccessInfo(string code, [FromBody] SaveSupplierApiAccessInfoRequest request)
    {
        // Both checks run before any connection is opened, so a bad request never touches the
        // database.
        if (string.IsNullOrWhiteSpace(code))
            return BadRequest(new { message = "Account Code is required" });
        if (request == null)
            return BadRequest(new { message = "Request body is required" });

        try
        {
            // The using declaration disposes the connection when the try block ends, including
            // when an exception jumps to the catch.
            using var legacyConn = _dbConnectionFactory.CreateConnection();
            // For example, " ab12 " becomes "AB12". This normalized value is what gets stored as
            // crnumber and what goes into the audit entity id.
            var normalizedCode = code.Trim().ToUpper();
            var supplierCode = string.IsNullOrWhiteSpace(request.SupplierCode)
                ? normalizedCode
                : request.SupplierCode.Trim().ToUpper();

            // Port stays null unless the text parses as an int. "8080" gives 8080, while "" or
            // "abc" gives null. Because the update branch sets port = VALUES(port), a null here
            // also overwrites a port already stored.
            int? parsedPort = null;
            if (!string.IsNullOrWhiteSpace(request.Port) && int.TryParse(request.Port.Trim(), out var p))
                parsedPort = p;

            // Null secrets become empty strings and are trimmed, so the SQL CASE tests compare
            // against '' instead of NULL; a NULL would fail both tests and pass straight through.
            var incomingPassword = request.Password?.Trim() ?? string.Empty;
            var incomingWebKey = request.WebServerKey?.Trim() ?? string.Empty;
            var incomingWebPassword = request.WebServerPassword?.Trim() ?? string.Empty;

            // Secrets follow different rules on insert and on update. On a new row, the mask
            // '********' is stored as '' and any other value as given. On an existing row, an
            // empty or masked secret keeps the stored password, web key or web password, so a
            // client can send back masked values without wiping them. The non-secret columns (url,
            // port, username, accountno, the web server url and username) are always overwritten,
            // even with empty strings.
            const string sql = @"
                    INSERT INTO supplierapiaccessinfo (
                        apitype,
                        crnumber,
                        url,
                        port,
                        username,
                        password,
                        accountno,
                        webserverurl,
                        webserverusername,
                        webserverkey,
                        webserverpassword
                    ) VALUES (
                        @ApiType,
                        @CrNumber,
                        @Url,
                        @Port,
                        @Username,
                        CASE WHEN @Password = '********' THEN '' ELSE @Password END,
                        @AccountNo,
                        @WebServerUrl,
                        @WebServerUsername,
                        CASE WHEN @WebServerKey = '********' THEN '' ELSE @WebServerKey END,
                        CASE WHEN @WebServerPassword = '********' THEN '' ELSE @WebServerPassword END
                    )
                    ON DUPLICATE KEY UPDATE
                        url = VALUES(url),
                        port = VALUES(port),
                        username = VALUES(username),
                        password = CASE WHEN @Password = '' OR @Password = '********' THEN password ELSE @Password END,
                        accountno = VALUES(accountno),
                        webserverurl = VALUES(webserverurl),
                        webserverusername = VALUES(webserverusername),
                        webserverkey = CASE WHEN @WebServerKey = '' OR @WebServerKey = '********' THEN webserverkey ELSE @WebServerKey END,
                        webserverpassword = CASE WHEN @WebServerPassword = '' OR @WebServerPassword = '********' THEN webserverpassword ELSE @WebServerPassword END;";

            // Dapper binds each property of the anonymous object to the @-parameter with the same
            // name. Url, Username, AccountNo and the web server fields are trimmed and default to
            // empty strings, never null.
            await legacyConn.ExecuteAsync(sql, new
            {
                ApiType = request.ApiType,
                CrNumber = normalizedCode,
                SupplierCode = supplierCode,
                Url = request.Url?.Trim() ?? string.Empty,
                Port = parsedPort,
                Username = request.Username?.Trim() ?? string.Empty,
                Password = incomingPassword,
                AccountNo = request.AccountNo?.Trim() ?? string.Empty,
                WebServerUrl = request.WebServerUrl?.Trim() ?? string.Empty,
                WebServerUsername = request.WebServerUsername?.Trim() ?? string.Empty,
                WebServerKey = incomingWebKey,
                WebServerPassword = incomingWebPassword
            });

            // The audit entity id joins the code and API type; code "AB12" with ApiType 3 gives
            // "AB12_api_3". This call runs after the upsert, so if it throws, the catch below
            // returns 500 even though the row was already written.
            await _auditService.LogAsync(
                entityName:   "supplierapiaccessinfo",
                entityId:     $"{normalizedCode}_api_{request.ApiType}",
                action:       "UPSERT",
                httpContext:  HttpContext,
                details:      $"Saved API access credentials (API Type {request.ApiType}) for supplier {normalizedCode}.");

            // Passes the raw route code, not normalizedCode, and sends back whatever that read
            // returns as this response.
            return await GetSupplierApiAccessInfo(code);
        }
        catch (Exception exception)
        {
            // Any exception, whether from the connection, the SQL, the audit or the read-back, is
            // turned into a 500 whose message includes the exception text.
            return StatusCode(500, new { message = $"Error saving supplier API access info: {exception.Message}" });
        }
    }

    public class UpdatePreferredSupplierRequest
    {
        public bool IsPreferred { get; set; }
        public string PreferredNotes { get; set; }
        public string PreferredCategories { get; set; }
    }

    public class LinkClientLookupDto
    {
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public int DebType { get; set; }
        public string TypeName { get; set; } = string.Empty;
        /// <summary>
        /// Marks a lookup row the supplier is already linked to, so a picker can show the current
        /// link among the choices.
        /// </summary>
        public bool IsCurrentlyLinked { get; set; }
    }

    public class AutoCreateLinkClientRequest
    {
        /// <summary>
        /// Fields start as empty strings, so a body that leaves one out binds to "" instead of
        /// null.
        /// </summary>
        public string CrNumber { get; set; } = string.Empty;
        public string CrName { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
    }

    public class AutoCreateLinkClientResponse
    {
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public int DebType { get; set; }
        public string TypeName { get; set; } = string.Empty;
        /// <summary>
        /// Message defaults to empty and carries any text the endpoint returns alongside the new
        /// client's code, name and type.
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }

}
