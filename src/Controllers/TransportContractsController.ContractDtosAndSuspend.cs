/*
 * Defines the shapes used to exchange transport contracts, lookup lists and import column
 * mappings, plus one endpoint that suspends a contract. SuspendContract opens a connection from
 * the controller's factory and reads the whole contract row. If no row is found it returns 404.
 * Otherwise it sets COMPLETED to 'Y', stamps updated_at, and passes the row it read beforehand to
 * the audit service as the pre-change snapshot. Most yes/no flags travel as "N"-defaulted strings,
 * while CreateOrUpdateContractRequest also carries matching bool checkbox flags.
 */
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TransportContractsController : ControllerBase
{
    // --- DTOs ---

    public partial class TransportContractDto
    {
        public string ContractName { get; set; } = string.Empty;
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public string ShortDesc { get; set; } = string.Empty;
        /// <summary>
        /// Single-letter flag strings here default to "N". SuspendContract writes 'Y' into the
        /// contracts COMPLETED column, so the flags follow a "Y"/"N" text pattern rather than
        /// bools.
        /// </summary>
        public string InvLoading { get; set; } = "N";   // Use quantities loaded?
        public string InvOffloading { get; set; } = "N"; // Use quantities offloaded?
        public string StratRate { get; set; } = "N";
        public string ChgOffload { get; set; } = "N";    // Change Offloading Info?
        public string ChgPrice { get; set; } = "N";      // Change Client Price?
        public string ChgSubPrice { get; set; } = "N";   // Change Sub Price?
        public string PrintLc { get; set; } = "N";       // Print Load Confirmation?
        public string ChgLoad { get; set; } = "N";       // Change Loading Info?
        public string PrintDn { get; set; } = "N";       // Print Delivery Note?
        public string PrintTs { get; set; } = "N";       // Print Trip Sheet?
        public string OldLoadScreen { get; set; } = "N"; // No Additional Information Screen?
        public string ShowBookings { get; set; } = "N";  // Show Booking Screen?
        public string ShowAdditional { get; set; } = "N";// Show Additional Screen?
        public string UseDocketInvNo { get; set; } = "N";// Use Docket No. for InvNo?
        public string LinkZeroMl { get; set; } = "N";    // Allow Zero Load on ML?
        public string AttachedEmail { get; set; } = "N"; // Attach Dockets for Email?
        public string PostListedMl { get; set; } = "N";  // Post Unloaded Orders?
        /// <summary>
        /// AvgTons falls back to 34.0 when the value is never set, and PbsAvgQty falls back to
        /// zero; the m suffix keeps both exact decimals instead of floating point.
        /// </summary>
        public decimal AvgTons { get; set; } = 34.0m;
        public decimal PbsAvgQty { get; set; } = 0.0m;
        public string InvVat { get; set; } = "N";        // Customer Invoice without VAT?
        public string SinvVat { get; set; } = "N";       // Supplier Invoice without VAT?
        public string Completed { get; set; } = "N";
        /// <summary>
        /// ContractType starts as "SINGLE" unless a caller supplies another value.
        /// </summary>
        public string ContractType { get; set; } = "SINGLE";
        public string Commodity { get; set; } = string.Empty;
        /// <summary>
        /// MaxDriveTime is text such as "00:00", not a TimeSpan, so any parsing has to happen where
        /// it is read.
        /// </summary>
        public string MaxDriveTime { get; set; } = "00:00";
        public decimal FuelConsumption { get; set; } = 0.0m;
        public decimal VarianceValue { get; set; } = 0.0m;
        public string InvoiceType { get; set; } = string.Empty;
        public string DnType { get; set; } = string.Empty;
        public string TsType { get; set; } = string.Empty;
        public string PaymentTermsDescription { get; set; } = string.Empty;
        public string NoSendMessage { get; set; } = "N";
        public string SageGl { get; set; } = "N";
        public string SageCode { get; set; } = string.Empty;
        public string SageExpCode { get; set; } = string.Empty;
        public string SoAnalysisCat1 { get; set; } = string.Empty;
        public string SoAnalysisCat2 { get; set; } = string.Empty;
        public string SoAnalysisCat3 { get; set; } = string.Empty;

        // Lookup Location Labels
        public string LoadCountry { get; set; } = string.Empty;
        public string LoadProvince { get; set; } = string.Empty;
        public string LoadCity { get; set; } = string.Empty;
        public string LoadingLocation { get; set; } = string.Empty;

        public string OffloadCountry { get; set; } = string.Empty;
        public string OffloadProvince { get; set; } = string.Empty;
        public string OffloadCity { get; set; } = string.Empty;
        public string OffloadingLocation { get; set; } = string.Empty;

        // Active collections
        public List<ContractLineDto> Lines { get; set; } = new List<ContractLineDto>();
        public List<ContractPriceHistoryDto> PriceHistory { get; set; } = new List<ContractPriceHistoryDto>();
    }

    public class CreateOrUpdateContractRequest
    {
        /// <summary>
        /// Without a ContractNo in the body this stays 0.
        /// </summary>
        public int ContractNo { get; set; }
        
        // Mandatory / shared properties
        public string ContractName { get; set; } = string.Empty;
        public string DebCode { get; set; } = string.Empty;
        /// <summary>
        /// Nullable strings such as ClientLinkContract stay null when absent, which keeps "not
        /// sent" apart from an empty string; the non-nullable ones fall back to string.Empty.
        /// </summary>
        public string? ClientLinkContract { get; set; }
        public string ShortDesc { get; set; } = string.Empty;
        public string? AddDescription { get; set; }
        public int? CommoditiesNo { get; set; }
        public string? Notes { get; set; }
        public string? RoutePlan { get; set; }
        public int PaymentType { get; set; } = 0;
        public int PaymentTerms { get; set; } = 0;
        public int Slots { get; set; } = 0;
        public int MaxLoadOrders { get; set; } = 0;
        public int Cutoff1 { get; set; } = 0;
        public int Cutoff2 { get; set; } = 0;
        public int CutoffPeriod1 { get; set; } = 0;
        public int CutoffPeriod2 { get; set; } = 0;
        public int VarianceType { get; set; } = 0;
        public int InvoiceTemplateNo { get; set; } = 0;
        public int DeliveryNoteTemplateNo { get; set; } = 0;
        public int TripSheetTemplateNo { get; set; } = 0;
        
        // Checkbox flags
        public bool InvoiceOnLoadingQty { get; set; }
        public bool InvoiceOnOffloadingQty { get; set; }
        public bool InvoiceStraightRate { get; set; }
        public bool ChangeOffloadingInfo { get; set; }
        public bool ChangeLoadingInfo { get; set; }
        public bool ChangeClientPrice { get; set; }
        public bool ChangeSubPrice { get; set; }
        public bool PrintLoadConfirmation { get; set; }
        public bool PrintDeliveryNote { get; set; }
        public bool PrintTripSheet { get; set; }
        public bool NoAdditionalInfoScreen { get; set; }
        public bool ShowBookingScreen { get; set; }
        public bool ShowAdditionalScreen { get; set; }
        public bool UseDocketNoForInvoiceNo { get; set; }
        public bool AllowZeroLoadLinkedOnML { get; set; }
        public bool AttachDocketsForEmail { get; set; }
        public bool PostListedMultiload { get; set; }
        public bool CustomerInvoiceWithoutVat { get; set; }
        public bool SupplierInvoiceWithoutVat { get; set; }
        public bool NoSendMessageToggle { get; set; }

        /// <summary>
        /// InvLoading and InvOffloading default to an empty string here, unlike the "N" default of
        /// the other string flags and of the same two properties on TransportContractDto.
        /// </summary>
        public string InvLoading { get; set; } = string.Empty;
        public string InvOffloading { get; set; } = string.Empty;
        public string StratRate { get; set; } = "N";
        public string ChgOffload { get; set; } = "N";
        public string ChgPrice { get; set; } = "N";
        public string ChgSubPrice { get; set; } = "N";
        public string PrintLc { get; set; } = "N";
        public string ChgLoad { get; set; } = "N";
        public string PrintDn { get; set; } = "N";
        public string PrintTs { get; set; } = "N";
        public string OldLoadScreen { get; set; } = "N";
        public string ShowBookings { get; set; } = "N";
        public string ShowAdditional { get; set; } = "N";
        public string UseDocketInvNo { get; set; } = "N";
        public string LinkZeroMl { get; set; } = "N";
        public string AttachedEmail { get; set; } = "N";
        public string PostListedMl { get; set; } = "N";

        // Optional / frontend metrics & templates
        public decimal? AvgTons { get; set; } = 34.0m;
        public decimal? PbsAvgQty { get; set; } = 0.0m;
        public string InvVat { get; set; } = "N";
        public string SinvVat { get; set; } = "N";
        public string Completed { get; set; } = "N";
        public string ContractType { get; set; } = "SINGLE";
        public string Commodity { get; set; } = string.Empty;
        /// <summary>
        /// Distance appears only on the request; TransportContractDto has no matching property.
        /// </summary>
        public decimal? Distance { get; set; } = 0.0m;
        public string MaxDriveTime { get; set; } = "00:00";
        public decimal? FuelConsumption { get; set; } = 0.0m;
        public decimal? VarianceValue { get; set; } = 0.0m;
        public string InvoiceType { get; set; } = string.Empty;
        public string DnType { get; set; } = string.Empty;
        public string TsType { get; set; } = string.Empty;
        /// <summary>
        /// DateTime.Today is evaluated when each request object is built, giving the server's local
        /// date at midnight whenever the body omits EffectiveDate.
        /// </summary>
        public DateTime EffectiveDate { get; set; } = DateTime.Today;
        /// <summary>
        /// If no user name is supplied, the request carries "SYSTEM".
        /// </summary>
        public string UserName { get; set; } = "SYSTEM";

        // Sage & Category mapping fields
        public string NoSendMessage { get; set; } = "N";
        public string SageGl { get; set; } = "N";
        public string SageCode { get; set; } = string.Empty;
        public string SageExpCode { get; set; } = string.Empty;
        public string SoAnalysisCat1 { get; set; } = string.Empty;
        public string SoAnalysisCat2 { get; set; } = string.Empty;
        public string SoAnalysisCat3 { get; set; } = string.Empty;

        // Pricing
        public decimal? CostPrice { get; set; } = 0.0m;
        public decimal? SubPrice { get; set; } = 0.0m;
        public decimal? DedPrice { get; set; } = 0.0m;
        public decimal? SpePrice { get; set; } = 0.0m;
        public decimal? KmsPrice { get; set; } = 0.0m;
        public decimal? TollPrice { get; set; } = 0.0m;

        // Locations
        public int? LoadCountryNo { get; set; }
        public int? LoadProvinceNo { get; set; }
        public int? LoadCityNo { get; set; }
        public int? LoadingNo { get; set; }
        public int? OffloadCountryNo { get; set; }
        public int? OffloadProvinceNo { get; set; }
        public int? OffloadCityNo { get; set; }
        public int? OffloadingNo { get; set; }

        // Active collections
        public List<ContractLineDto> Lines { get; set; } = new List<ContractLineDto>();
        public List<ContractPriceHistoryDto> PriceHistory { get; set; } = new List<ContractPriceHistoryDto>();
    }

    /// <summary>
    /// This pairs a client code with its display name for selection lists.
    /// </summary>
    public class ClientLookupDto
    {
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
    }

    /// <summary>
    /// The commodity lookup extends the generic No/Name pair with optional item, store, unit and
    /// density details.
    /// </summary>
    public class CommodityLookupDto
    {
        public int No { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? ItemCode { get; set; }
        public string? Store { get; set; }
        public string? UnitNumber { get; set; }
        public decimal? Density { get; set; }
    }

    public class GenericLookupDto
    {
        /// <summary>
        /// ParentNo is optional, so a lookup row may stand alone or point to a parent row.
        /// </summary>
        public int No { get; set; }
        public string Name { get; set; } = string.Empty;
        public int? ParentNo { get; set; }
    }

    public class CreateLookupRequestDto
    {
        /// <summary>
        /// Every field is nullable, so one request shape covers both lookup kinds: Name and
        /// ParentNo match GenericLookupDto, and the rest match the commodity extras in
        /// CommodityLookupDto.
        /// </summary>
        public string? Name { get; set; }
        public int? ParentNo { get; set; }
        public string? ItemCode { get; set; }
        public string? Store { get; set; }
        public string? UnitNumber { get; set; }
        public decimal? Density { get; set; }
    }

    public class PayTermLookupDto
    {
        /// <summary>
        /// Payment terms are keyed by AutoNo, not No like the other lookups.
        /// </summary>
        public int AutoNo { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    // --- Import Mapping Setup DTOs ---
    public class ContractImportSetupDto
    {
        public int AutoNo { get; set; }
        public int ContractNo { get; set; }
        /// <summary>
        /// IMPORTTYPEREC defaults to 1 when not provided, both here and on SaveImportSetupRequest.
        /// </summary>
        public int IMPORTTYPEREC { get; set; } = 1;
        public string LoadconsField { get; set; } = string.Empty;
        public string FieldType { get; set; } = string.Empty;
        public string ExcelColumn { get; set; } = string.Empty;
        public string ExcelHeader { get; set; } = string.Empty;
    }

    public class SaveImportSetupRequest
    {
        public int ContractNo { get; set; }
        public int IMPORTTYPEREC { get; set; } = 1;
        /// <summary>
        /// Mappings starts empty, so a request without the member yields zero mappings rather than
        /// null.
        /// </summary>
        public List<ImportMappingItemDto> Mappings { get; set; } = new List<ImportMappingItemDto>();
    }

    public class ImportMappingItemDto
    {
        /// <summary>
        /// Each item ties a LoadconsField to an Excel column letter or header; it omits AutoNo,
        /// ContractNo and IMPORTTYPEREC, which come from the enclosing SaveImportSetupRequest.
        /// </summary>
        public string LoadconsField { get; set; } = string.Empty;
        public string FieldType { get; set; } = string.Empty;
        public string ExcelColumn { get; set; } = string.Empty;
        public string ExcelHeader { get; set; } = string.Empty;
    }

    public class CopyImportSetupRequest
    {
        /// <summary>
        /// The copy request names only the two contract numbers; the mapping rows themselves are
        /// not part of it.
        /// </summary>
        public int SourceContractNo { get; set; }
        public int TargetContractNo { get; set; }
    }

    // --- API Controller Endpoints ---

    /// <summary>
    /// Mark Transport Contract as Completed / Suspended
    /// </summary>
    [HttpDelete("suspend/{contractNo}")]
    public async Task<IActionResult> SuspendContract(int contractNo)
    {
        // Because of using var, the connection is disposed when the method returns, after the
        // update and the audit call have finished.
        using var connection = _dbConnectionFactory.CreateConnection();

        // The row is read first for two reasons: it proves the contract exists, and SELECT *
        // yields every column as a dynamic object that later serves as the audit's pre-change
        // values.
        var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM contracts WHERE CONTRACTNO = @ContractNo",
            new { ContractNo = contractNo });

        // A missing contract returns 404 before any update, so no audit entry is written in that
        // case.
        if (existing == null)
        {
            return NotFound(new { Message = $"Contract #{contractNo} not found." });
        }

        // This is a soft delete: the row stays and only COMPLETED and updated_at change, with the
        // timestamp taken from the database's NOW(). Calling it again on a completed contract
        // still matches the row, succeeds and logs another audit entry.
        string sql = "UPDATE contracts SET COMPLETED = 'Y', updated_at = NOW() WHERE CONTRACTNO = @ContractNo;";
        await connection.ExecuteAsync(sql, new { ContractNo = contractNo });

        // The audit action is recorded as "DELETE" to match the HTTP verb, even though the row is
        // only flagged. The snapshot passed here was captured before the UPDATE, so it shows the
        // earlier COMPLETED value.
        await _auditService.LogAsync(entityName: "TransportContract", entityId: contractNo.ToString(), action: "DELETE", httpContext: HttpContext, preChangeValues: existing, details: $"Marked transport contract #{contractNo} as completed / suspended.");

        // A successful suspend answers 200 with a success flag and a message rather than 204.
        return Ok(new { success = true, message = $"Contract #{contractNo} status set to completed." });
    }
}
