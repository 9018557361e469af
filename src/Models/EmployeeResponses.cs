/*
 * Request and response shapes for a dashboard backend. They cover employee counselling sessions
 * with their discussion points, employee warnings, lookup lists, externally created load
 * consignments, subcontractor invoices and credit notes, and a financial totals report. The types
 * only hold data; their only logic is a few properties that read and write other properties of the
 * same object. Each update request inherits its create request and adds only the record number, so
 * a field added to a create request also reaches the update. Yes/no flags are strings that default
 * to "N", and several input flags are read and written through FlexibleBoolOrStringConverter
 * instead of plain string handling.
 */
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// Each of the three lookup lists starts empty, so a freshly constructed object serializes as
    /// empty arrays rather than nulls, though a JSON null can still replace them on
    /// deserialization.
    /// </summary>
    public class EmployeeActivityLookupDto
    {
        public List<DriverLookupItem> Drivers { get; set; } = new();
        public List<VehicleLookupItem> Vehicles { get; set; } = new();
        public List<CompanyLookupItem> Companies { get; set; } = new();
    }

    public class DriverLookupItem
    {
        public string DriverNo { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        /// <summary>
        /// Driver, vehicle and company items all carry a CrNumber; it is nullable here, unlike on
        /// CompanyLookupItem, so a driver may have none.
        /// </summary>
        public string? CrNumber { get; set; }
        public string? CrName { get; set; }
    }

    public class VehicleLookupItem
    {
        public string RegNo { get; set; } = string.Empty;
        public string? FleetNo { get; set; }
        public string? CrNumber { get; set; }
        /// <summary>
        /// Plain int, so an absent JSON value leaves it at 0, which cannot be told apart from a
        /// real zero.
        /// </summary>
        public int CurrentKilos { get; set; }
    }

    public class CompanyLookupItem
    {
        public string CrNumber { get; set; } = string.Empty;
        public string CrName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Read model for one counselling session: the session fields plus employee and company
    /// details, point counts and an optional scanned document, none of which this class computes.
    /// </summary>
    public class EmployeeCounsellingDto
    {
        public int CounselNo { get; set; }
        public string DriverNo { get; set; } = string.Empty;
        public DateTime? CounselDate { get; set; }
        /// <summary>
        /// SessionType and SessionTypeLabel default to a matching pair, but nothing ties them
        /// together, so whoever sets one must also set the other.
        /// </summary>
        public int SessionType { get; set; } = 1;
        public string SessionTypeLabel { get; set; } = "Counselling";
        /// <summary>
        /// Yes/no flags are stored as strings rather than bools; the default "N" applies whenever
        /// no value is supplied.
        /// </summary>
        public string FollowUp { get; set; } = "N";
        public DateTime? FollowUpDate { get; set; }
        public string Completed { get; set; } = "N";
        public DateTime? CompleteDate { get; set; }
        public string CompletedBy { get; set; } = string.Empty;
        public string Manager { get; set; } = string.Empty;
        public string Witness { get; set; } = string.Empty;
        public string Problem { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
        public string Response { get; set; } = string.Empty;
        public string CorrectiveAction { get; set; } = string.Empty;
        public string ShortDesc { get; set; } = string.Empty;
        public string LoadNo { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public string CreatedBy { get; set; } = string.Empty;
        public string UpdatedBy { get; set; } = string.Empty;
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string EmployeeName { get; set; } = string.Empty;
        public string? DriverSurname { get; set; }
        public string? DriverNames { get; set; }
        public string? IdNo { get; set; }
        public string? CellNumber { get; set; }
        public string? CompanyName { get; set; }
        /// <summary>
        /// PointsCount and PendingPointsCount are set independently of Points, so they need not
        /// equal Points.Count, for example when the list is left empty.
        /// </summary>
        public int PointsCount { get; set; }
        public int PendingPointsCount { get; set; }
        /// <summary>
        /// HasDocument is kept alongside Document and is not derived from it.
        /// </summary>
        public bool HasDocument { get; set; }
        public ScannedSlipSummaryDto? Document { get; set; }
        public List<DiscussionPointDto> Points { get; set; } = new();
    }

    public class DiscussionPointDto
    {
        public int PointId { get; set; }
        public int CounselNo { get; set; }
        public int PointNo { get; set; }
        public string Category { get; set; } = "General";
        public string DiscussionPoint { get; set; } = string.Empty;
        public string? EmployeeResponse { get; set; }
        public string? ActionRequired { get; set; }
        public string FollowUpRequired { get; set; } = "N";
        public DateTime? FollowUpDate { get; set; }
        public string IsCompleted { get; set; } = "N";
        public DateTime? CompletedDate { get; set; }
        public string CompletedBy { get; set; } = string.Empty;
    }

    /// <summary>
    /// Input form of a discussion point; PointId is nullable so a point sent without an id can be
    /// told apart from one with an id, while DiscussionPointDto always holds a value.
    /// </summary>
    public class DiscussionPointInputDto
    {
        public int? PointId { get; set; }
        public int PointNo { get; set; }
        public string Category { get; set; } = "General";
        public string DiscussionPoint { get; set; } = string.Empty;
        public string? EmployeeResponse { get; set; }
        public string? ActionRequired { get; set; }
        /// <summary>
        /// The attribute makes FlexibleBoolOrStringConverter read and write this string instead of
        /// the default string handling; when the property is absent from the payload the "N"
        /// default stands.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(FlexibleBoolOrStringConverter))]
        public string FollowUpRequired { get; set; } = "N";
        public DateTime? FollowUpDate { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(FlexibleBoolOrStringConverter))]
        public string IsCompleted { get; set; } = "N";
        public DateTime? CompletedDate { get; set; }
        public string? CompletedBy { get; set; }
    }

    /// <summary>
    /// Several fields come in pairs with overlapping meaning (Response and EmployeeResponse,
    /// CorrectiveAction and ActionAgreed, FollowUp and FollowupRequired); this class keeps both
    /// members of each pair and does not reconcile them.
    /// </summary>
    public class CreateCounsellingRequest
    {
        public string DriverNo { get; set; } = string.Empty;
        public string? DriverName { get; set; }
        public int SessionType { get; set; } = 1;
        public DateTime? CounselDate { get; set; }
        /// <summary>
        /// CounselTime is a free string kept apart from CounselDate; nothing here parses it or
        /// merges it into the date.
        /// </summary>
        public string? CounselTime { get; set; }
        public string? ShortDesc { get; set; }
        public string? Problem { get; set; }
        public string? Details { get; set; }
        public string? Response { get; set; }
        public string? EmployeeResponse { get; set; }
        public string? CorrectiveAction { get; set; }
        public string? ActionAgreed { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(FlexibleBoolOrStringConverter))]
        public string FollowUp { get; set; } = "N";
        [System.Text.Json.Serialization.JsonConverter(typeof(FlexibleBoolOrStringConverter))]
        public string? FollowupRequired { get; set; }
        public DateTime? FollowUpDate { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(FlexibleBoolOrStringConverter))]
        public string Completed { get; set; } = "N";
        public DateTime? CompleteDate { get; set; }
        public string? CompletedBy { get; set; }
        public string? Manager { get; set; }
        public string? Witness { get; set; }
        public string? LoadNo { get; set; }
        public string? RegNo { get; set; }
        /// <summary>
        /// Nullable with no initializer, so a request without points leaves it null rather than
        /// holding an empty list.
        /// </summary>
        public List<DiscussionPointInputDto>? Points { get; set; }
    }

    /// <summary>
    /// Carries every create field plus CounselNo, which stays 0 when the payload omits it.
    /// </summary>
    public class UpdateCounsellingRequest : CreateCounsellingRequest
    {
        public int CounselNo { get; set; }
    }

    /// <summary>
    /// Counts only; nothing here checks that CounsellingCount, PreTripCount and PostTripCount add
    /// up to TotalCount.
    /// </summary>
    public class CounsellingSummaryDto
    {
        public int TotalCount { get; set; }
        public int CounsellingCount { get; set; }
        public int PreTripCount { get; set; }
        public int PostTripCount { get; set; }
        public int PendingFollowUpCount { get; set; }
        public int CompletedCount { get; set; }
    }

    public class CounsellingLookupsResponse
    {
        public List<DriverLookupDto> Drivers { get; set; } = new();
        public List<ManagerLookupDto> Managers { get; set; } = new();
        public List<VehicleLookupDto> Vehicles { get; set; } = new();
        public List<LoadLookupDto> RecentLoads { get; set; } = new();
        public List<string> StandardCategories { get; set; } = new();
        /// <summary>
        /// The dictionary uses the default string comparer, so keys match ordinally and
        /// case-sensitively.
        /// </summary>
        public Dictionary<string, List<PresetDiscussionPointDto>> PresetChecklists { get; set; } = new();
    }

    public class VehicleLookupDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string MakeModel { get; set; } = string.Empty;
    }

    public class LoadLookupDto
    {
        public string LoadNo { get; set; } = string.Empty;
        public DateTime? LoadDate { get; set; }
        public string DebtorName { get; set; } = string.Empty;
        public string RouteDescription { get; set; } = string.Empty;
    }

    public class ScannedSlipSummaryDto
    {
        public int AutoNo { get; set; }
        public string FileName { get; set; } = string.Empty;
        public int ScanType { get; set; }
        public string ScanTypeLabel { get; set; } = string.Empty;
        public DateTime? DocDate { get; set; }
    }

    public class DriverLookupDto
    {
        public string? DriverSurname { get; set; }
        public string DriverName { get; set; } = string.Empty;
        public string DriverNo { get; set; } = string.Empty;
        public string? IdNo { get; set; }
    }

    public class ManagerLookupDto
    {
        public string ManagerName { get; set; } = string.Empty;
        public string? Department { get; set; }
    }

    public class PresetDiscussionPointDto
    {
        public string Category { get; set; } = "General";
        public string DiscussionPoint { get; set; } = string.Empty;
        public string DefaultAction { get; set; } = string.Empty;
        public bool DefaultFollowUp { get; set; }
    }

    /// <summary>
    /// Read model for a warning; IsActive, DaysUntilExpiry, WarningTypeLabel and the scanned
    /// document fields are filled by whoever builds it and are not derived from the dates here.
    /// </summary>
    public class EmployeeWarning
    {
        public int WarningNo { get; set; }
        public string DriverNo { get; set; } = string.Empty;
        public DateTime? WarningDate { get; set; }
        public string? ShortDesc { get; set; }
        /// <summary>
        /// OffenceDate is a non-nullable DateTime, so an unset value is DateTime.MinValue, whereas
        /// WarningDate and ExpDate stay null.
        /// </summary>
        public DateTime OffenceDate { get; set; }
        public string? DetailsOffence { get; set; }
        public int WarningType { get; set; } = 1;
        public DateTime? ExpDate { get; set; }
        /// <summary>
        /// Defaults to 3 here but to 0 on CreateEmployeeWarningRequest, so a request that omits it
        /// arrives as 0.
        /// </summary>
        public int WarningPeriod { get; set; } = 3;
        public string? Manager { get; set; }
        public string? Witness { get; set; }
        /// <summary>
        /// Because of these string defaults, an object built without EmployeeSigned and
        /// AppealRights reads as "Signed" with "Y" for appeal rights.
        /// </summary>
        public string EmployeeSigned { get; set; } = "Signed";
        public string AppealRights { get; set; } = "Y";
        public string? Representative { get; set; }
        public string? EmployeeResponse { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string? CreatedBy { get; set; }
        public string? EmployeeName { get; set; }
        public string? DriverSurname { get; set; }
        public string? DriverNames { get; set; }
        public string? IdNo { get; set; }
        public string? CellNumber { get; set; }
        public string? CompanyName { get; set; }
        public string? RegNo { get; set; }
        public string? WarningTypeLabel { get; set; }
        public bool IsActive { get; set; }
        public int DaysUntilExpiry { get; set; }
        public int? ScannedDocAutoNo { get; set; }
        public string? ScannedDocFileName { get; set; }
        public DateTime? ScannedDocDate { get; set; }
        public bool HasScannedDoc { get; set; }
    }

    public class CreateEmployeeWarningRequest
    {
        public string DriverNo { get; set; } = string.Empty;
        /// <summary>
        /// WarningDate and OffenceDate are non-nullable here, so a payload that omits either yields
        /// DateTime.MinValue; the type itself raises no error.
        /// </summary>
        public DateTime WarningDate { get; set; }
        public string ShortDesc { get; set; } = string.Empty;
        public DateTime OffenceDate { get; set; }
        public string DetailsOffence { get; set; } = string.Empty;
        public int WarningType { get; set; } = 1;
        public DateTime? ExpDate { get; set; }
        public int WarningPeriod { get; set; }
        public string? Manager { get; set; }
        public string? Witness { get; set; }
        public string EmployeeSigned { get; set; } = "Signed";
        public string AppealRights { get; set; } = "Y";
        public string? Representative { get; set; }
        public string? EmployeeResponse { get; set; }
    }

    public class UpdateEmployeeWarningRequest : CreateEmployeeWarningRequest
    {
        public int WarningNo { get; set; }
    }

    /// <summary>
    /// The defaults describe an employee with no active warnings: count 0, highest type 0 labelled
    /// "None", and a minimum allowed type of 1.
    /// </summary>
    public class EmployeeWarningActiveStatusDto
    {
        public string DriverNo { get; set; } = string.Empty;
        public string EmployeeName { get; set; } = string.Empty;
        public int ActiveWarningsCount { get; set; }
        public int HighestActiveWarningType { get; set; }
        public string HighestActiveWarningLabel { get; set; } = "None";
        public int MinAllowedWarningType { get; set; } = 1;
        public DateTime? HighestActiveWarningExpiry { get; set; }
        public List<EmployeeWarningSummaryDto> ActiveWarnings { get; set; } = new();
    }

    public class EmployeeWarningSummaryDto
    {
        public int WarningNo { get; set; }
        public DateTime WarningDate { get; set; }
        public DateTime OffenceDate { get; set; }
        public int WarningType { get; set; }
        public string WarningTypeLabel { get; set; } = string.Empty;
        public DateTime? ExpDate { get; set; }
        public int WarningPeriod { get; set; }
        public string? Manager { get; set; }
        public string ShortDesc { get; set; } = string.Empty;
    }

    /// <summary>
    /// Defaults are set per instance at construction: LoadedDate takes DateTime.Today (the local
    /// date at midnight) at that moment, Tons starts at 34.0 and Controller at "API". Each default
    /// is kept whenever the payload omits that field.
    /// </summary>
    public class ExternalLoadConsignmentRequestDto
    {
        public int ContractNo { get; set; }
        public string SubCode { get; set; } = string.Empty;
        public string ExternalOrderNo { get; set; } = string.Empty;
        public string CorderNo { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string Driver { get; set; } = string.Empty;
        public string Driver2 { get; set; } = string.Empty;
        public string TrailerA { get; set; } = string.Empty;
        public string TrailerB { get; set; } = string.Empty;
        public DateTime LoadedDate { get; set; } = DateTime.Today;
        public DateTime? OffloadedDate { get; set; }
        public string LoadWaybill { get; set; } = string.Empty;
        public string OffloadWaybill { get; set; } = string.Empty;
        public string DocketNo { get; set; } = string.Empty;
        public decimal Tons { get; set; } = 34.0m;
        /// <summary>
        /// The tare, gross and mass figures for loading and offloading are independent values; the
        /// type does not compute mass from gross minus tare.
        /// </summary>
        public decimal LoadTare { get; set; }
        public decimal LoadGross { get; set; }
        public decimal LoadMass { get; set; }
        public decimal OffTare { get; set; }
        public decimal OffGross { get; set; }
        public decimal OffMass { get; set; }
        public string Controller { get; set; } = "API";
        public string? Notes { get; set; }
    }

    public class ExternalLoadConsignmentResponseDto
    {
        public bool Success { get; set; }
        public int LoadConNo { get; set; }
        public int ContractNo { get; set; }
        public string? ExternalOrderNo { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class ExternalLoadStatusUpdateRequestDto
    {
        public bool Loaded { get; set; }
        public bool Offloaded { get; set; }
        public DateTime? OffloadedDate { get; set; }
    }

    public class ExternalLoadCancelRequestDto
    {
        /// <summary>
        /// Reason and User fall back to these defaults when a cancel request leaves them out.
        /// </summary>
        public string Reason { get; set; } = "Cancelled by originating carrier";
        public string User { get; set; } = "EXTERNAL_API";
    }


    public class ReceiveSubcontractorInvoiceRequestDto
    {
        public string CorderNo { get; set; } = string.Empty;
        /// <summary>
        /// SubCode defaults to "CARRIER" and InvoiceDate to today's local date when they are
        /// omitted.
        /// </summary>
        public string SubCode { get; set; } = "CARRIER";
        public string InvoiceNo { get; set; } = string.Empty;
        public DateTime InvoiceDate { get; set; } = DateTime.Today;

        /// <summary>
        /// Amounts are carried as sent; nothing here recomputes Subtotal, Vat or Total from Tons,
        /// Rate and VatPerc, which defaults to 15.
        /// </summary>
        public decimal Tons { get; set; }
        public decimal Rate { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
        public decimal VatPerc { get; set; } = 15m;

        public string LoadWaybill { get; set; } = string.Empty;
        public string OffloadWaybill { get; set; } = string.Empty;
        public string DocketNo { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;

        public decimal LoadTare { get; set; }
        public decimal LoadGross { get; set; }
        public decimal LoadMass { get; set; }
        public decimal OffTare { get; set; }
        public decimal OffGross { get; set; }
        public decimal OffMass { get; set; }

        /// <summary>
        /// The invoice PDF travels as a Base64 string with its file name, separate from the
        /// Documents list; the PDF may be null and the list starts empty.
        /// </summary>
        public string? InvoicePdfBase64 { get; set; }
        public string? InvoicePdfFileName { get; set; }

        public List<AttachedDocumentDto> Documents { get; set; } = new();
    }

    public class ReceiveSubcontractorInvoiceResponseDto
    {
        public bool Success { get; set; }
        public int ClientLoadConNo { get; set; }
        public string InvoiceNo { get; set; } = string.Empty;
        public int DocumentsStored { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds a credit against an earlier invoice; Qty and ReopenLoad are views over other
    /// properties, so setting them writes through to the value they wrap.
    /// </summary>
    public class ReceiveSubcontractorCreditNoteRequestDto
    {
        public string CorderNo { get; set; } = string.Empty;
        public string SubCode { get; set; } = string.Empty;
        public string OriginalInvoiceNo { get; set; } = string.Empty;
        public string CreditNoteNo { get; set; } = string.Empty;
        public DateTime CreditDate { get; set; } = DateTime.Today;
        public string CreditType { get; set; } = "FULL"; // FULL or PARTIAL

        // Legacy support for older clients
        public decimal Qty
        {
            // Qty has no storage of its own: reading returns Tons and writing replaces it. A
            // payload that carries both Qty and Tons ends with whichever is assigned last; for
            // example, Tons 2 then Qty 5 leaves Tons at 5. When neither is sent, Tons stays 1.00.
            get => Tons;
            set => Tons = value;
        }
        public decimal Tons { get; set; } = 1.00m;
        public decimal Rate { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
        public decimal VatPerc { get; set; } = 15m;

        public string Reason { get; set; } = "Credit Note";

        // Legacy support: true when Credit Type is Full or not given
        public bool ReopenLoad
        {
            // Derived on each read: a CreditType that is null, empty or whitespace gives true,
            // "full" in any letter case gives true, and "PARTIAL" or any other text such as "HALF"
            // gives false. Setting it overwrites CreditType, storing "FULL" for true and "PARTIAL"
            // for false, so a payload carrying both fields ends with whichever is assigned last.
            get => string.IsNullOrWhiteSpace(CreditType) || string.Equals(CreditType, "FULL", StringComparison.OrdinalIgnoreCase);
            set => CreditType = value ? "FULL" : "PARTIAL";
        }
    }

    public class ReceiveSubcontractorCreditNoteResponseDto
    {
        public bool Success { get; set; }
        public int ClientLoadConNo { get; set; }
        public string CreditNoteNo { get; set; } = string.Empty;
        public bool CreditNotePosted { get; set; }
        public bool LoadReopened { get; set; }
        /// <summary>
        /// Alias of CreditNotePosted: both names read and write the same value, so a serialized
        /// response shows the same flag twice under two names.
        /// </summary>
        public bool CreditorCreditPosted
        {
            get => CreditNotePosted;
            set => CreditNotePosted = value;
        }
        /// <summary>
        /// Alias of LoadReopened in the same way; setting either name changes both.
        /// </summary>
        public bool SubLoadReopened
        {
            get => LoadReopened;
            set => LoadReopened = value;
        }
        public string Message { get; set; } = string.Empty;
    }


    /// <summary>
    /// Period, FromDate, ToDate and PeriodLabel travel together but are not derived from one
    /// another here. Summary and Systems start non-null, so an empty report still serializes with
    /// an empty summary object and an empty list.
    /// </summary>
    public class FinancialTransactionTotalsReportResponse
    {
        public int Period { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string PeriodLabel { get; set; } = string.Empty;
        public FinancialTotalsSummaryDto Summary { get; set; } = new();
        public List<SystemTypeTotalsDto> Systems { get; set; } = new();
    }
}
