/*
 * Serves the supplier API-type lookup and per-supplier API credential records over HTTP, and
 * defines the data shapes that the supplier endpoints exchange. The lookup action reads the API
 * type table through a connection from the shared factory. It maps known numbers to fixed display
 * names and makes sure an entry numbered 13 or with a maintenance name is present. The credential
 * actions read and delete rows matched by trimmed supplier code and API type. The delete action
 * writes an audit entry only when a row was removed, then answers with the list re-read by the
 * read action. Each action turns an exception into a 500 response carrying the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SuppliersController : ControllerBase
    {
        /// <summary>
        /// Returns the selectable API types as a flat list, on a path relative to the controller
        /// route.
        /// </summary>
        [HttpGet("api-types")]
        public async Task<IActionResult> GetApiTypes()
        {
            try
            {
                // The connection is disposed when the try block exits, including when an exception
                // sends control to the catch block.
                using var connection = _dbConnectionFactory.CreateConnection();

                // The filter drops numbers 3, 4 and 8 and any row whose trimmed, upper-cased
                // description is one of the listed names, so those entries never reach the loop.
                // Ordering by number keeps the response order stable.
                var rows = (await connection.QueryAsync<dynamic>(@"
                    SELECT apino, apidesc 
                    FROM apitypes 
                    WHERE apino NOT IN (3, 4, 8)
                      AND UPPER(TRIM(apidesc)) NOT IN ('SHIPTECH', 'FUELU', 'TDN')
                    ORDER BY apino ASC")).ToList();

                // Built up row by row so the fallback and the maintenance check below can inspect
                // and replace it.
                var lookups = new List<ApiTypeLookupDto>();

                foreach (var row in rows)
                {
                    // Dapper's dynamic rows expose columns by name, and Convert.ToInt32 accepts
                    // whatever numeric type the driver returns for apino.
                    int apiNo = Convert.ToInt32(row.apino);
                    // A null description is replaced by an empty string before trimming, so
                    // apiDesc is never null here despite its nullable type.
                    string? apiDesc = Convert.ToString(row.apidesc ?? "").Trim();

                    // Known numbers get fixed display names whatever their stored description
                    // says. Any other number falls back to the trimmed description, or to a
                    // generated label when that is blank; for example, number 12 with a blank
                    // description becomes "API #12".
                    string displayName = apiNo switch
                    {
                        0 => "Talnomex FMS",
                        1 => "Truck Fuel Net (TFN)",
                        2 => "FMS Fuel System",
                        5 => "Premi Point (X-Fuels)",
                        6 => "TFFL Fuel Order",
                        9 => "BB Soft",
                        10 => "RPS",
                        11 => "FuelU 2",
                        _ => !string.IsNullOrWhiteSpace(apiDesc) ? apiDesc! : $"API #{apiNo}"
                    };

                    // Each number and name is written to both property pairs, and Display is "Yes"
                    // for every entry.
                    lookups.Add(new ApiTypeLookupDto
                    {
                        ApiType = apiNo,
                        apino = apiNo,
                        ApiName = displayName,
                        apidesc = apiDesc,
                        Display = "Yes"
                    });
                }

                // Fall back to the default API list when the table returns no entries
                if (lookups.Count == 0)
                {
                    // Used only when the query yields no rows. This list already holds number 13,
                    // so the check below adds nothing after it.
                    lookups = new List<ApiTypeLookupDto>
                    {
                        new ApiTypeLookupDto { ApiType = 0, apino = 0, ApiName = "Talnomex FMS", apidesc = "TALNOMEX FMS", Display = "Yes" },
                        new ApiTypeLookupDto { ApiType = 1, apino = 1, ApiName = "Truck Fuel Net (TFN)", apidesc = "TRUCK FUEL NET", Display = "Yes" },
                        new ApiTypeLookupDto { ApiType = 2, apino = 2, ApiName = "FMS Fuel System", apidesc = "FMS FUEL SYSTEM", Display = "Yes" },
                        new ApiTypeLookupDto { ApiType = 5, apino = 5, ApiName = "Premi Point (X-Fuels)", apidesc = "X-FUELS", Display = "Yes" },
                        new ApiTypeLookupDto { ApiType = 6, apino = 6, ApiName = "TFFL Fuel Order", apidesc = "TFFL FUELS", Display = "Yes" },
                        new ApiTypeLookupDto { ApiType = 9, apino = 9, ApiName = "BB Soft", apidesc = "BB SOFT", Display = "Yes" },
                        new ApiTypeLookupDto { ApiType = 10, apino = 10, ApiName = "RPS", apidesc = "RPS", Display = "Yes" },
                        new ApiTypeLookupDto { ApiType = 11, apino = 11, ApiName = "FuelU 2", apidesc = "FUELU 2", Display = "Yes" },
                        new ApiTypeLookupDto { ApiType = 13, apino = 13, ApiName = "Maintenance / Workshop API", apidesc = "MAINTENANCE", Display = "Yes" }
                    };
                }

                // Always include the Maintenance API (13)
                if (!lookups.Any(x => x.ApiType == 13 || x.ApiName.Contains("Maintenance", StringComparison.OrdinalIgnoreCase)))
                {
                    // The check above skips this when any entry has number 13 or a name containing
                    // "Maintenance" in any letter case; for example, a row numbered 14 and
                    // described "Workshop maintenance" would suppress it. When added, the entry is
                    // appended after the sorted rows, so it comes last.
                    lookups.Add(new ApiTypeLookupDto
                    {
                        ApiType = 13,
                        apino = 13,
                        ApiName = "Maintenance / Workshop API",
                        apidesc = "MAINTENANCE",
                        Display = "Yes"
                    });
                }

                // Answers 200 even when the list holds only fallback entries.
                return Ok(lookups);
            }
            catch (Exception ex)
            {
                // Any failure, including connection or query errors, becomes a 500 whose body
                // embeds the exception message.
                return StatusCode(500, new ApiResponse<string>($"Error retrieving API types: {ex.Message}"));
            }
        }

        /// <summary>
        /// Row shape for a supplier list. Suspended starts as "N" and ComplianceStatus as "N/A", so
        /// an item that is never filled in carries those values rather than null.
        /// </summary>
        public class SupplierListItemDto
        {
            public string CrNumber { get; set; } = string.Empty;
            public string CrName { get; set; } = string.Empty;
            public int SubTypes { get; set; }
            public string SubTypeName { get; set; } = string.Empty;
            public string Suspended { get; set; } = "N";
            public int? GroupNo { get; set; }
            public string? GroupName { get; set; }

            // Extended profile fields
            public string? ContactPerson { get; set; }
            public string? TelNo1 { get; set; }
            public string? RegNo { get; set; }
            public string? VatNo { get; set; }
            public string? AccountingCode { get; set; }
            public string? BankName { get; set; }
            public string? AccountNo { get; set; }
            public string? BranchCode { get; set; }
            /// <summary>
            /// The three Pending fields below stay null unless they are assigned, independent of
            /// this flag.
            /// </summary>
            public bool HasPendingBankApproval { get; set; }
            public string? PendingNewBankName { get; set; }
            public string? PendingNewAccountNo { get; set; }
            public DateTime? PendingRequestedAt { get; set; }

            // Compulsory Compliance details
            public List<string> LinkedAgeGroupCodes { get; set; } = new();
            public string ComplianceStatus { get; set; } = "N/A";
            /// <summary>
            /// The compliance counts are plain integers and read 0 when not set.
            /// </summary>
            public int ExpiredCompulsoryCount { get; set; }
            public int MissingCompulsoryCount { get; set; }
            public int ExpiringSoonCompulsoryCount { get; set; }

            // Preferred Subcontractor fields
            public bool IsPreferred { get; set; }
            public string? PreferredNotes { get; set; }
            public string? PreferredCategories { get; set; }
            public int TotalCompulsoryCount { get; set; }
        }

        /// <summary>
        /// Full supplier record. Every collection property starts as an empty list, so a serialized
        /// detail carries [] rather than null for sections with no rows.
        /// </summary>
        public class SupplierDetailDto
        {
            public string CrNumber { get; set; } = string.Empty;
            public string CrName { get; set; } = string.Empty;

            public int SubTypes { get; set; }
            public string SubTypeName { get; set; } = string.Empty;
            /// <summary>
            /// Flag strings defaulting to "N" when not filled.
            /// </summary>
            public string Suspended { get; set; } = "N";
            public string SubWebAccess { get; set; } = "N";
            public int? GroupNo { get; set; }
            public string? GroupName { get; set; }

            public string? ContactPerson { get; set; }
            public string? RegNo { get; set; }
            public string? VatNo { get; set; }
            public string? AccountingCode { get; set; }
            public string? AccountingCode2 { get; set; }
            public string? TelNo1 { get; set; }
            public string? TelNo2 { get; set; }
            public string? FaxNo { get; set; }

            // Address & Postal
            public string? Address1 { get; set; }
            public string? Address2 { get; set; }
            public string? Address3 { get; set; }
            public string? Address4 { get; set; }
            public string? AddressCode { get; set; }
            public string? Postal1 { get; set; }
            public string? Postal2 { get; set; }
            public string? Postal3 { get; set; }
            public string? Postal4 { get; set; }
            public string? PostalCode { get; set; }

            // Applicable (Credit Limits)
            public decimal? MonthlyCreditLimit { get; set; }
            public decimal? TotalCreditLimit { get; set; }
            public int? PaymentTerms { get; set; }

            // Banking
            public string? BankName { get; set; }
            public string? BranchName { get; set; }
            public string? BranchCode { get; set; }
            public string? AccountNo { get; set; }
            /// <summary>
            /// Left null unless a pending approval object is assigned.
            /// </summary>
            public BankApprovalDto? PendingBankApproval { get; set; }

            // Fuelman Settings
            public int? FuelmanProcess { get; set; } = 1;
            /// <summary>
            /// Together with FuelmanProcess defaulting to 1 above, an unfilled detail reports
            /// process 1 and "N" for the slip price flag.
            /// </summary>
            public string FuelmanPrintSlipPrice { get; set; } = "N";
            public short? DieselPriceType { get; set; }
            public decimal? DieselCustomPrice { get; set; }
            public short? LoadPriceType { get; set; }
            public short? MainPriceType { get; set; }
            public string? DieselAllow { get; set; }
            public string? AllowMaintenance { get; set; }
            public string? AutoMailDieselStatement { get; set; }
            public string? DieselLinkAccount { get; set; }
            public string? MaintenanceLinkAccount { get; set; }

            // Other Details
            public decimal? UpfrontCreditLimit { get; set; }
            public string? DclArrangement { get; set; }
            public decimal? DclPerc { get; set; }
            public string? InterCompanyOwnFleet { get; set; }
            public string? FinDoNotImport { get; set; }
            public string? DieselRtsFinImport { get; set; }
            public string? MaintenanceRtsFinImport { get; set; }

            // Accounts Balances
            public decimal? CurrentBalance { get; set; }
            public decimal? OrderBalance { get; set; }
            public decimal? LcBalance { get; set; }
            public decimal? LcOrders { get; set; }
            public decimal? MainBalance { get; set; }
            public decimal? MainOrder { get; set; }

            // Special arrangements
            public List<SpecialArrangementDto> SpecialArrangements { get; set; } = new();

            // Depot arrangements & own diesel accounts
            public List<SubcontractorDepotArrangementDto> DepotArrangements { get; set; } = new();
            public List<SubcontractorOwnDieselDto> OwnDieselAccounts { get; set; } = new();

            // Subcontractor Company Users Web Access
            public List<SubcontractorPortalUserDto> PortalUsers { get; set; } = new();
            /// <summary>
            /// Nullable, yet it starts at 0, so it is null only when explicitly assigned null.
            /// </summary>
            public decimal? ExtraLimit { get; set; } = 0;

            // Emails, compliance documents & audit history
            public List<SupplierEmailDto> Emails { get; set; } = new();
            public List<SupplierComplianceDocDto> ComplianceDocs { get; set; } = new();
            public List<AuditLogItemDto> RecentAudits { get; set; } = new();

            // Linked Age Group Mappings
            public List<SupplierLinkedAgeGroupDto> LinkedAgeGroups { get; set; } = new();

            // Supplier-specific API Access Credentials
            public List<SupplierApiAccessInfoDto> ApiAccessInfo { get; set; } = new();
        }

        /// <summary>
        /// One contract-specific price arrangement for a supplier, with an open end when EndDate is
        /// null.
        /// </summary>
        public class SpecialArrangementDto
        {
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public string CrNumber { get; set; } = string.Empty;
            public DateTime StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public decimal CostPrice { get; set; }
            public string FixedAmount { get; set; } = "N";
            public decimal StdPrice { get; set; }
            /// <summary>
            /// Computed on each read and has no setter; for example, CostPrice 10.50 and StdPrice
            /// 9.00 give 1.50. A StdPrice above CostPrice gives a negative value.
            /// </summary>
            public decimal EffectiveSubPrice => CostPrice - StdPrice;
        }

        /// <summary>
        /// Carries the same editable values as SpecialArrangementDto, without CrNumber,
        /// ContractName or the computed price.
        /// </summary>
        public class SaveSpecialArrangementRequest
        {
            public int ContractNo { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public decimal CostPrice { get; set; }
            public string FixedAmount { get; set; } = "N";
            public decimal StdPrice { get; set; }
        }

        public class ContractLookupItemDto
        {
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public string? ClientCode { get; set; }
            public decimal CostPrice { get; set; }
            public decimal SubPrice { get; set; }
            public DateTime? PriceStartDate { get; set; }
            public DateTime? PriceEndDate { get; set; }
        }

        /// <summary>
        /// Forecourt settings for one supplier with its vehicles. Its defaults match
        /// UpdateForecourtRequest: process 1, no slip price and zero extra credit.
        /// </summary>
        public class SubcontractorForecourtDto
        {
            public string CrNumber { get; set; } = string.Empty;
            public int FuelmanProcess { get; set; } = 1;
            public bool PrintSlipPrice { get; set; } = false;
            public decimal ExtraCreditLimit { get; set; } = 0;
            
            public List<SubcontractorVehicleForecourtDto> Vehicles { get; set; } = new();
        }

        public class SubcontractorVehicleForecourtDto
        {
            public string Registration { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string Make { get; set; } = string.Empty;
            /// <summary>
            /// Manual entry is off unless set.
            /// </summary>
            public bool AllowManual { get; set; } = false;
        }

        public class UpdateForecourtRequest
        {
            public int FuelmanProcess { get; set; } = 1;
            public bool PrintSlipPrice { get; set; } = false;
            public decimal ExtraCreditLimit { get; set; } = 0;
            /// <summary>
            /// Nullable, unlike the vehicle list on the settings DTO, so a request may leave it out
            /// entirely.
            /// </summary>
            public List<VehicleManualOverrideDto>? VehicleOverrides { get; set; }
        }

        /// <summary>
        /// Pairs a registration with its manual-entry flag. AllowManual has no initializer and so
        /// defaults to false.
        /// </summary>
        public class VehicleManualOverrideDto
        {
            public string Registration { get; set; } = string.Empty;
            public bool AllowManual { get; set; }
        }

        public class DepotLookupItemDto
        {
            public int DepotCode { get; set; }
            public string DepotName { get; set; } = string.Empty;
            public decimal LatestCostPrice { get; set; }
        }

        /// <summary>
        /// Depot price arrangement for a supplier. PriceType starts at 1 when not set.
        /// </summary>
        public class SubcontractorDepotArrangementDto
        {
            public string CrNumber { get; set; } = string.Empty;
            public int DepotCode { get; set; }
            public string DepotName { get; set; } = string.Empty;
            public int PriceType { get; set; } = 1;
            public decimal CostPrice { get; set; }
            public decimal CustomPrice { get; set; }
            /// <summary>
            /// Computed on each read by adding the custom amount to the cost price; for example,
            /// 12.00 + 0.35 gives 12.35, and a negative CustomPrice lowers the charge below cost.
            /// </summary>
            public decimal EffectiveChargePrice => CostPrice + CustomPrice;
        }

        /// <summary>
        /// Holds only the editable parts of a depot arrangement, without supplier code, depot name
        /// or cost price. PriceType defaults to 1 as in the DTO.
        /// </summary>
        public class SaveDepotArrangementRequest
        {
            public int DepotCode { get; set; }
            public int PriceType { get; set; } = 1;
            public decimal CustomPrice { get; set; }
        }

        public class DieselSupplierLookupDto
        {
            public string CrNumber { get; set; } = string.Empty;
            public string CrName { get; set; } = string.Empty;
            public int SubType { get; set; }
            public string SubTypeName { get; set; } = string.Empty;
        }

        public class SubcontractorOwnDieselDto
        {
            public string CrNumber { get; set; } = string.Empty;
            public string Supplier { get; set; } = string.Empty;
            public string SupplierName { get; set; } = string.Empty;
            public string DieselAccount { get; set; } = string.Empty;
        }

        public class SaveOwnDieselRequest
        {
            public string Supplier { get; set; } = string.Empty;
            public string DieselAccount { get; set; } = string.Empty;
            public string? OldSupplier { get; set; }
            public string? OldDieselAccount { get; set; }
        }

        /// <summary>
        /// An instance defaults to an active user with no password reset, and OtherLinkedCompanies
        /// starts empty rather than null.
        /// </summary>
        public class SubcontractorPortalUserDto
        {
            public int AutoNo { get; set; }
            public string Email { get; set; } = string.Empty;
            public string? ContactName { get; set; }
            public string? CellNo { get; set; }
            public bool IsActive { get; set; } = true;
            public bool ResetPassword { get; set; } = false;
            public DateTime? CreatedAt { get; set; }
            public DateTime? LastLogin { get; set; }
            public List<string> OtherLinkedCompanies { get; set; } = new();
        }

        public partial class SavePortalUserRequest
        {
            /// <summary>
            /// All three fields are nullable, so a request may omit any of them.
            /// </summary>
            public int? SubsAccessNo { get; set; }
            public string? Email { get; set; }
            public string? Password { get; set; }
        }

        /// <summary>
        /// Lists the stored API credentials for one supplier, one row per API type in ascending
        /// order, and an empty list when none match.
        /// </summary>
        [HttpGet("{code}/api-access-info")]
        public async Task<IActionResult> GetSupplierApiAccessInfo(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return BadRequest(new ApiResponse<string>("Account Code is required"));

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Only whitespace is trimmed here, and letter case is passed as given.
                string cleanCode = code.Trim();

                // Nulls are coalesced to empty strings so every string property is filled. The
                // three secret columns are never returned as stored: a non-empty value becomes a
                // fixed mask, which only shows whether one is set. A type missing from apitypes
                // gets a label such as "API Type #7". The stored code is trimmed too, so padded
                // column values still match.
                var sql = @"
                    SELECT 
                        sai.apitype AS ApiType,
                        COALESCE(at.apidesc, CONCAT('API Type #', sai.apitype)) AS ApiTypeName,
                        COALESCE(sai.crnumber, '') AS CrNumber,
                        COALESCE(sai.crnumber, '') AS SupplierCode,
                        COALESCE(sai.url, '') AS Url,
                        COALESCE(CAST(sai.port AS CHAR), '') AS Port,
                        COALESCE(sai.username, '') AS Username,
                        CASE WHEN COALESCE(sai.password, '') <> '' THEN '********' ELSE '' END AS Password,
                        COALESCE(sai.accountno, '') AS AccountNo,
                        COALESCE(sai.webserverurl, '') AS WebServerUrl,
                        COALESCE(sai.webserverusername, '') AS WebServerUsername,
                        CASE WHEN COALESCE(sai.webserverkey, '') <> '' THEN '********' ELSE '' END AS WebServerKey,
                        CASE WHEN COALESCE(sai.webserverpassword, '') <> '' THEN '********' ELSE '' END AS WebServerPassword
                    FROM supplierapiaccessinfo sai
                    LEFT JOIN apitypes at ON sai.apitype = at.apino
                    WHERE TRIM(sai.crnumber) = @Code
                    ORDER BY sai.apitype ASC;";

                // Dapper maps the result columns to SupplierApiAccessInfoDto by the aliases in the
                // query.
                var results = (await connection.QueryAsync<SupplierApiAccessInfoDto>(sql, new { Code = cleanCode })).ToList();
                return Ok(results);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new ApiResponse<string>($"Error retrieving supplier API access info: {ex.Message}"));
            }
        }

        /// <summary>
        /// Removes the credentials for one supplier and API type, then returns the supplier's
        /// remaining credentials.
        /// </summary>
        [HttpDelete("{code}/api-access-info/{apiType:int}")]
        public async Task<IActionResult> DeleteSupplierApiAccessInfo(string code, int apiType)
        {
            if (string.IsNullOrWhiteSpace(code))
                return BadRequest(new ApiResponse<string>("Account Code is required"));

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The code is trimmed and upper-cased, and this value drives both the delete and
                // the audit record.
                string cleanCode = code.Trim().ToUpper();

                var sql = @"
                    DELETE FROM supplierapiaccessinfo 
                    WHERE TRIM(crnumber) = @Code AND apitype = @ApiType;";

                // rowsAffected is 0 when nothing matched, and that case is not treated as an
                // error.
                int rowsAffected = await connection.ExecuteAsync(sql, new { Code = cleanCode, ApiType = apiType });

                if (rowsAffected > 0)
                {
                    // Audited only when a row was actually removed. The record key joins code and
                    // type; for example, code "AB12" with type 5 gives "AB12_api_5". Every
                    // argument besides the table, key, action, context and message is null.
                    await _auditService.LogAsync(
                        "supplierapiaccessinfo",
                        $"{cleanCode}_api_{apiType}",
                        "DELETE",
                        HttpContext,
                        null,
                        null,
                        $"Deleted API access credentials for API Type {apiType} on supplier {cleanCode}.",
                        null,
                        null
                    );
                }

                // Re-reads through the read action with the original route value, so the response
                // matches what a fresh GET would return. This opens a second connection while the
                // first is still in scope.
                return await GetSupplierApiAccessInfo(code);
            }
            catch (Exception ex)
            {
                // Catches failures of the delete or the audit call. Errors in the re-read are
                // already turned into a 500 by the read action.
                return StatusCode(500, new ApiResponse<string>($"Error deleting supplier API access info: {ex.Message}"));
            }
        }
    }
}
