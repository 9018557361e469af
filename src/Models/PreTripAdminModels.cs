/*
 * Defines the data shapes exchanged for pre-trip inspection templates, inspections and their
 * answers, uploaded inspection documents, picker lookups, a provisions report and per-tenant
 * Telegram settings. Most types are plain property bags. The behaviour sits in the two
 * save-request classes, whose GetResolved methods merge current field names with older alias
 * fields: the current field wins when it is non-blank or positive, then the alias is tried, then a
 * fixed default. Read-only alias properties on the response DTOs repeat current fields under older
 * names, and System.Text.Json writes get-only public properties too, so both name sets reach the
 * client. The provisions types compute net totals and margins from their stored amounts each time
 * they are read, so those figures always match the amounts currently set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Models
{
    // ========================================================================
    //  Pre-Trip Templates
    // ========================================================================

    public class PreTripTemplateDto
    {
        public int Id { get; set; }
        public string TemplateName { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string IsActive { get; set; } = "Y";
        public string DispatchTime { get; set; } = "01:00:00"; // HH:mm:ss — when new template inspections are due daily
        public string DriverAuthMethod { get; set; } = "BOTH"; // TERMINAL_PIN, ONE_TIME_SCAN, BOTH
        public bool RequireTrailerReg { get; set; } = true;
        public bool RequireOdometer { get; set; } = true;
        public string? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public int AssignedTrucksCount { get; set; }
        public int QuestionsCount { get; set; }

        // Compatibility aliases for older UI versions
        public string Name => TemplateName;
        /// <summary>
        /// True only when the stored string is exactly uppercase "Y"; lowercase "y", "YES" or an
        /// empty string all read as false.
        /// </summary>
        public bool Active => IsActive == "Y";
        public string DriverAuthMode => DriverAuthMethod;
        public bool RequireTrailers => RequireTrailerReg;
    }

    /// <summary>
    /// Detail view of a template: inherits every list-row field and alias and adds the question
    /// list and the assigned trucks.
    /// </summary>
    public class PreTripTemplateDetailDto : PreTripTemplateDto
    {
        public List<PreTripTemplateQuestionDto> Questions { get; set; } = new();
        public List<PreTripTemplateTruckDto> AssignedTrucks { get; set; } = new();

        /// <summary>
        /// Returns the same list instance as AssignedTrucks, not a copy, so both JSON names carry
        /// identical entries and a change made through either is seen by both.
        /// </summary>
        public List<PreTripTemplateTruckDto> Trucks => AssignedTrucks;
    }

    /// <summary>
    /// Save payload that accepts both current and older field names. Values should be read through
    /// the GetResolved methods, because several current fields carry non-empty initial values that
    /// would otherwise hide an alias. DispatchTime and RequireOdometer have no alias and no
    /// resolver.
    /// </summary>
    public class SavePreTripTemplateRequest
    {
        public int? Id { get; set; }
        public string TemplateName { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string DispatchTime { get; set; } = "01:00:00"; // HH:mm:ss
        public string DriverAuthMethod { get; set; } = "BOTH"; // TERMINAL_PIN, ONE_TIME_SCAN, BOTH
        public bool RequireOdometer { get; set; } = true;
        public List<SavePreTripQuestionRequest> Questions { get; set; } = new();
        public List<string> AssignedTruckRegs { get; set; } = new();

        // Compatibility aliases for older frontend payloads
        public string? Name { get; set; }
        /// <summary>
        /// Typed as object so the payload may send a bool or a string. When System.Text.Json binds
        /// a value to an object property it produces a JsonElement, which is why
        /// GetResolvedIsActive inspects JsonElement kinds rather than only bool and string.
        /// </summary>
        public object? IsActive { get; set; }
        public string? DriverAuthMode { get; set; }
        public bool? RequireTrailerReg { get; set; }
        public bool? RequireTrailers { get; set; }
        public List<string>? TruckRegs { get; set; }

        /// <summary>
        /// A non-blank TemplateName wins and is trimmed. Otherwise Name is trimmed and used.
        /// Example: TemplateName "  " and Name " Daily Check " give "Daily Check". When both are
        /// null or blank the result is an empty string, never null.
        /// </summary>
        public string GetResolvedTemplateName()
        {
            return !string.IsNullOrWhiteSpace(TemplateName) ? TemplateName.Trim() : (Name?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Maps any accepted shape of IsActive to "Y" or "N". A null property means "Y", and only
        /// false, "N" or "FALSE" (after trimming and upper-casing) produce "N". Every other value
        /// resolves to "Y", so the method never returns anything but these two strings.
        /// </summary>
        public string GetResolvedIsActive()
        {
            if (IsActive is null)
                return "Y";

            if (IsActive is bool b)
                return b ? "Y" : "N";

            // JSON true and false map directly. A JSON string goes through the same trimmed,
            // upper-case comparison. Other kinds, such as numbers, skip this block and reach the
            // text fallback below.
            if (IsActive is JsonElement je)
            {
                if (je.ValueKind == JsonValueKind.True) return "Y";
                if (je.ValueKind == JsonValueKind.False) return "N";
                if (je.ValueKind == JsonValueKind.String)
                {
                    // Example: " false " becomes "FALSE" and returns "N". " no " becomes "NO",
                    // which is not in the list, so it returns "Y".
                    var js = je.GetString()?.Trim().ToUpperInvariant() ?? "Y";
                    return js is "N" or "FALSE" ? "N" : "Y";
                }
            }

            // Covers values set directly in code rather than bound from JSON, for example the
            // string "n", which upper-cases to "N".
            var fallback = IsActive.ToString()?.Trim().ToUpperInvariant() ?? "Y";
            return fallback is "N" or "FALSE" ? "N" : "Y";
        }

        /// <summary>
        /// DriverAuthMethod starts as "BOTH", so DriverAuthMode is consulted only when the current
        /// field has been set to null, empty or whitespace. If both are unset, the result is
        /// "BOTH". The value is not checked against the three listed modes here.
        /// </summary>
        public string GetResolvedDriverAuthMethod()
        {
            return !string.IsNullOrWhiteSpace(DriverAuthMethod) ? DriverAuthMethod : (DriverAuthMode ?? "BOTH");
        }

        /// <summary>
        /// The first non-null flag wins, including an explicit false. Example: RequireTrailerReg
        /// null and RequireTrailers false give false. When both are null the result is true.
        /// </summary>
        public bool GetResolvedRequireTrailerReg()
        {
            return RequireTrailerReg ?? RequireTrailers ?? true;
        }

        /// <summary>
        /// Returns the request's own list rather than a copy, and never merges the two sources. A
        /// non-empty AssignedTruckRegs is used whole even when TruckRegs also has entries. Entries
        /// are not trimmed or de-duplicated. When neither list has items, a fresh empty list comes
        /// back, never null.
        /// </summary>
        public List<string> GetResolvedTruckRegs()
        {
            if (AssignedTruckRegs is { Count: > 0 })
                return AssignedTruckRegs;

            if (TruckRegs is { Count: > 0 })
                return TruckRegs;

            return new List<string>();
        }
    }

    public class PreTripTemplateQuestionDto
    {
        public int Id { get; set; }
        public int TemplateId { get; set; }
        public int SequenceOrder { get; set; }
        public string Category { get; set; } = "General";
        public string QuestionText { get; set; } = string.Empty;
        public string PassAnswer { get; set; } = "YES";
        public string ProblemTriggerAnswer { get; set; } = "NO";
        public string RequireMoreInfoOn { get; set; } = "PROBLEM_ANSWER";
        public string RequirePhoto { get; set; } = "ON_PROBLEM";
        public bool DriverMustTypeInfo { get; set; }
        public bool IsCriticalDefect { get; set; }

        // Compatibility aliases for older frontend payloads
        public int SortOrder => SequenceOrder;
        /// <summary>
        /// Read-only mirrors of the current question fields under their older names, so responses
        /// still carry what older clients expect.
        /// </summary>
        public string ExpectedAnswer => PassAnswer;
        public string DefectOn => ProblemTriggerAnswer;
        public string RequireMoreInfo => RequireMoreInfoOn;
    }

    /// <summary>
    /// Save payload for a single question, with the same current-field-then-alias resolution as the
    /// template request.
    /// </summary>
    public class SavePreTripQuestionRequest
    {
        public int? Id { get; set; }
        public int SequenceOrder { get; set; }
        public string Category { get; set; } = "General";
        public string QuestionText { get; set; } = string.Empty;
        public string PassAnswer { get; set; } = "YES";
        public string ProblemTriggerAnswer { get; set; } = "NO";
        public string RequireMoreInfoOn { get; set; } = "PROBLEM_ANSWER";
        public string RequirePhoto { get; set; } = "ON_PROBLEM";
        public bool DriverMustTypeInfo { get; set; }
        public bool IsCriticalDefect { get; set; }

        // Compatibility aliases for older frontend payloads
        public int? SortOrder { get; set; }
        public string? ExpectedAnswer { get; set; }
        public string? DefectOn { get; set; }
        public string? RequireMoreInfo { get; set; }

        /// <summary>
        /// A positive SequenceOrder wins, then a positive SortOrder, then the caller's fallback.
        /// Zero and negative values count as missing. Example: SequenceOrder 0 and SortOrder 3 give
        /// 3. SequenceOrder 0 and SortOrder null give the fallback.
        /// </summary>
        public int GetResolvedOrder(int fallback)
        {
            return SequenceOrder > 0 ? SequenceOrder : (SortOrder.HasValue && SortOrder.Value > 0 ? SortOrder.Value : fallback);
        }

        /// <summary>
        /// PassAnswer starts as "YES", so ExpectedAnswer is read only when PassAnswer is blank. The
        /// same pattern applies to the two resolvers below, with defaults "NO" and
        /// "PROBLEM_ANSWER".
        /// </summary>
        public string GetResolvedPassAnswer()
        {
            return !string.IsNullOrWhiteSpace(PassAnswer) ? PassAnswer : (ExpectedAnswer ?? "YES");
        }

        public string GetResolvedProblemTrigger()
        {
            return !string.IsNullOrWhiteSpace(ProblemTriggerAnswer) ? ProblemTriggerAnswer : (DefectOn ?? "NO");
        }

        public string GetResolvedRequireMoreInfo()
        {
            return !string.IsNullOrWhiteSpace(RequireMoreInfoOn) ? RequireMoreInfoOn : (RequireMoreInfo ?? "PROBLEM_ANSWER");
        }
    }

    public class PreTripTemplateTruckDto
    {
        public int Id { get; set; }
        public int TemplateId { get; set; }
        public string FleetNo { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public string? MakeModel { get; set; }
        public string? Division { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Registration numbers passed in are used as given. Nothing here trims them or removes
    /// duplicates.
    /// </summary>
    public class AssignTrucksRequest
    {
        public List<string> RegNos { get; set; } = new();
    }

    // ========================================================================
    //  Pre-Trip Inspections
    // ========================================================================

    public class PreTripInspectionDto
    {
        public int Id { get; set; }
        public int TemplateId { get; set; }
        public string TemplateName { get; set; } = string.Empty;
        public DateTime InspectionDate { get; set; }
        public string FleetNo { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public string? TrailerReg1 { get; set; }
        public string? TrailerReg2 { get; set; }
        public string? DriverId { get; set; }
        public string? DriverName { get; set; }
        public string? DriverLicenseNo { get; set; }
        public string? DriverPhone { get; set; }
        public long? TelegramChatId { get; set; }
        public int? OdometerReading { get; set; }
        /// <summary>
        /// New instances start as "PENDING" and come from the "TELEGRAM" channel unless a caller
        /// sets otherwise.
        /// </summary>
        public string Status { get; set; } = "PENDING";
        public string SourceChannel { get; set; } = "TELEGRAM";
        /// <summary>
        /// HasProblems and ProblemCount are independent stored fields. Neither is derived from the
        /// other or from the answers in this type.
        /// </summary>
        public bool HasProblems { get; set; }
        public int ProblemCount { get; set; }
        public int? MaintenanceScheduleId { get; set; }
        public DateTime? DispatchedAt { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public int? UploadedDocumentId { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Answers and Defects are separate lists. Nothing in this type fills Defects from the answers
    /// flagged IsProblem.
    /// </summary>
    public class PreTripInspectionDetailDto : PreTripInspectionDto
    {
        public List<PreTripInspectionAnswerDto> Answers { get; set; } = new();
        public List<PreTripInspectionAnswerDto> Defects { get; set; } = new();
        public string? MaintenanceScheduleStatus { get; set; }
        public string? MaintenanceScheduleNotes { get; set; }
        public string? UploadedDocumentUrl { get; set; }
    }

    public class PreTripInspectionAnswerDto
    {
        public int Id { get; set; }
        public int InspectionId { get; set; }
        public int QuestionId { get; set; }
        public string Category { get; set; } = string.Empty;
        public string QuestionText { get; set; } = string.Empty;
        public string Answer { get; set; } = string.Empty; // YES or NO
        public bool IsProblem { get; set; }
        public string? DriverComment { get; set; }
        public string? TelegramFileId { get; set; }
        public string? PhotoUrl { get; set; }
        /// <summary>
        /// HasPhoto is stored on its own flag and is not computed from PhotoUrl or TelegramFileId.
        /// </summary>
        public bool HasPhoto { get; set; }
        public DateTime? PhotoCapturedAt { get; set; }
        public DateTime AnsweredAt { get; set; }
    }

    // ========================================================================
    //  Document uploads
    // ========================================================================

    public class PreTripUploadDocDto
    {
        public int Id { get; set; }
        public int? InspectionId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string FileType { get; set; } = string.Empty;
        public string? FleetNo { get; set; }
        public string? RegNo { get; set; }
        public int? FileSizeBytes { get; set; }
        public string Status { get; set; } = "PENDING"; // PENDING, OCR_DONE, CONFIRMED
        public string? OcrRawText { get; set; }
        public string? AiExtractedJson { get; set; }
        public string? UploadedBy { get; set; }
        public DateTime UploadedAt { get; set; }
        public int? MaintenanceScheduleId { get; set; }
    }

    /// <summary>
    /// Manual confirmation of an uploaded inspection. InspectionDate is a non-nullable DateTime, so
    /// when it is omitted from the payload it binds as DateTime.MinValue rather than null. RegNo
    /// defaults to an empty string.
    /// </summary>
    public class ConfirmPreTripUploadRequest
    {
        public string RegNo { get; set; } = string.Empty;
        public string? FleetNo { get; set; }
        public string? TrailerReg1 { get; set; }
        public string? TrailerReg2 { get; set; }
        public string? DriverId { get; set; }
        public string? DriverName { get; set; }
        public string? DriverLicenseNo { get; set; }
        public int? OdometerReading { get; set; }
        public DateTime InspectionDate { get; set; }
        public int? TemplateId { get; set; }
        public string? GeneralNotes { get; set; }
        public List<UploadQuestionAnswerItem> Answers { get; set; } = new();
    }

    // ========================================================================
    // Pre-trip lookup helpers (Fleetco, cached) for dashboard + Telegram
    // ========================================================================

    /// <summary>Lists fleet numbers and trailer registrations from Fleetco for the active tenant.</summary>
    public class PreTripLookupsDto
    {
        public List<PreTripTruckLookupItem> Trucks { get; set; } = new();
        public List<PreTripTrailerLookupItem> Trailers { get; set; } = new();
        public List<PreTripDriverLookupItem> Drivers { get; set; } = new();

        /// <summary>Predefined pre-trip question categories shown to tenants when building templates.</summary>
        public List<string> StandardCategories { get; set; } = new();
    }

    public class PreTripTruckLookupItem
    {
        public string FleetNo { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        /// <summary>Truck description / make-model from Fleetco for the picker UI.</summary>
        public string? Description { get; set; }
        public string? MakeModel { get; set; }
        /// <summary>
        /// Pairing state shown in the truck picker. PairedDriver is a nullable display string held
        /// next to the flag.
        /// </summary>
        public bool IsPairedWithTelegram { get; set; }
        public string? PairedDriver { get; set; }
    }

    public class PreTripTrailerLookupItem
    {
        public string FleetNo { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public string? Description { get; set; }
    }

    public class PreTripDriverLookupItem
    {
        public string DriverNo { get; set; } = string.Empty;
        public string FullNames { get; set; } = string.Empty;
        public string? LicenseNo { get; set; }
        public string? CellPhone { get; set; }
    }

    // ========================================================================
    //  Provisions Report (Standalone DTOs)
    // ========================================================================

    public class ProvisionsSummaryRequest
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    /// <summary>
    /// Per-side totals for one report row. Example: invoiced 1000, credit notes 200 and provisions
    /// 300 give a NetTotalAmount of 1100.
    /// </summary>
    public class ProvisionsColumnMetricsDto
    {
        public int InvoicedCount { get; set; }
        public decimal InvoicedAmount { get; set; }

        public int CreditNotesCount { get; set; }
        public decimal CreditNotesAmount { get; set; }

        public int ProvisionCount { get; set; }
        public decimal ProvisionAmount { get; set; }

        // Computed metric (invoices - credit notes + provision)
        public decimal NetTotalAmount => InvoicedAmount - CreditNotesAmount + ProvisionAmount;

        /// <summary>
        /// Counts only invoiced and provision entries. Credit notes lower the net amount but are
        /// not added to this count. Example: 10 invoiced, 2 credit notes and 3 provisions give 13.
        /// </summary>
        public int TotalCount => InvoicedCount + ProvisionCount;
    }

    /// <summary>
    /// One report row. Margin is the client net minus the supplier net, and the percentage is taken
    /// against the client net. Example: clients 1100 and suppliers 800 give a margin of 300 and
    /// 300/1100*100 = 27.27 after rounding to two places. Decimal Math.Round rounds midpoints to
    /// even by default. When the client net is zero or negative the percentage is 0, which avoids
    /// dividing by zero. A negative margin with positive client revenue gives a negative
    /// percentage.
    /// </summary>
    public class ProvisionsMatrixRowDto
    {
        public string RowLabel { get; set; } = string.Empty;
        public string RowKey { get; set; } = string.Empty;
        public string FleetType { get; set; } = "Own Fleet"; // "Own Fleet" or "Third Party"
        public bool IsCurrent { get; set; } = true;

        /// <summary>
        /// Both sides start as fresh zeroed instances, so the computed margin properties can be
        /// read on a new row without a null check, unless a caller assigns null.
        /// </summary>
        public ProvisionsColumnMetricsDto Clients { get; set; } = new ProvisionsColumnMetricsDto();
        public ProvisionsColumnMetricsDto Suppliers { get; set; } = new ProvisionsColumnMetricsDto();

        // Net Margin Metric
        public decimal NetMarginAmount => Clients.NetTotalAmount - Suppliers.NetTotalAmount;

        // Margin percentage relative to client revenue
        public decimal MarginPercent => Clients.NetTotalAmount > 0
            ? Math.Round((NetMarginAmount / Clients.NetTotalAmount) * 100, 2)
            : 0;
    }

    // ========================================================================
    //  Provisions Report Section & KPI Totals
    // ========================================================================

    public class ProvisionsExecutiveKpisDto
    {
        /// <summary>
        /// Unlike the matrix row, these KPI figures are plain settable values. Nothing in this type
        /// computes or cross-checks them.
        /// </summary>
        public decimal TotalClientsProjectedExcl { get; set; }
        public decimal TotalSuppliersProjectedExcl { get; set; }
        public decimal NetProjectedOperatingMarginExcl { get; set; }
        public decimal OperatingMarginPercent { get; set; }

        public decimal TotalClientsInvoicedExcl { get; set; }
        public decimal TotalSuppliersInvoicedExcl { get; set; }

        public decimal TotalClientsProvisionExcl { get; set; }
        public decimal TotalSuppliersProvisionExcl { get; set; }

        public decimal TotalClientsCreditNotesExcl { get; set; }
        public decimal TotalSuppliersCreditNotesExcl { get; set; }
    }

    public class ProvisionsReportSummaryResponse
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        
        // Global consolidated KPI row
        public ProvisionsExecutiveKpisDto Kpis { get; set; } = new ProvisionsExecutiveKpisDto();

        // Master summary accumulation row
        public ProvisionsSectionMatrixDto MasterSummary { get; set; } = new ProvisionsSectionMatrixDto();

        // Individual sections (Transport, Diesel, Wesbridge, Vat, Other Deductions)
        public List<ProvisionsSectionMatrixDto> Sections { get; set; } = new List<ProvisionsSectionMatrixDto>();
    }

    /// <summary>
    /// Filters are free-form strings matched against the values listed beside each one. Page starts
    /// at 1 and PageSize at 50 unless the request overrides them.
    /// </summary>
    public class ProvisionsDrilldownRequest
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Section { get; set; } = "Transport";   // Transport, Diesel, Wesbridge, Vat, Other Deductions
        public string FleetType { get; set; } = "All";       // All, Own Fleet, Third Party
        public string Side { get; set; } = "clients";        // clients, suppliers
        public string Status { get; set; } = "all";          // all, invoiced, provision, credit_note
        public string Timeframe { get; set; } = "all";       // all, Current, Change On, Exec Complete, With Pod
        public string? Search { get; set; }
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 50;
    }

    public class ProvisionsDetailItemDto
    {
        /// <summary>
        /// Id is a string, not an int like the inspection types.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string OrderNo { get; set; } = string.Empty;
        public string Section { get; set; } = string.Empty;
        public string FleetType { get; set; } = string.Empty; // "Own Fleet" or "Third Party"
        public string Side { get; set; } = "Clients"; // "Clients" or "Suppliers"
        public string Timeframe { get; set; } = "Current";
        
        public DateTime? OrderDate { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public string UnitMeasure { get; set; } = "Loads";
        public decimal UnitRate { get; set; }
        public decimal AmountExcl { get; set; }
        public decimal VatAmount { get; set; }
        public decimal AmountIncl { get; set; }
        /// <summary>
        /// The label is stored separately from the IsInvoiced, IsCreditNote and IsProvision flags.
        /// Nothing here keeps the label and the flags in agreement.
        /// </summary>
        public string StatusLabel { get; set; } = "Provision"; // "Invoiced" or "Provision"
        
        public bool IsInvoiced { get; set; }
        public string? InvoiceNo { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public bool IsCreditNote { get; set; }
        public bool IsProvision { get; set; }
    }

    /// <summary>
    /// Echoes the applied filters and paging and carries separately stored totals. Nothing in this
    /// type recomputes the totals from Items.
    /// </summary>
    public class ProvisionsDrilldownResponse
    {
        public string Section { get; set; } = string.Empty;
        public string FleetType { get; set; } = string.Empty;
        public string Side { get; set; } = "clients";
        public string Status { get; set; } = "all";
        public string Timeframe { get; set; } = "all";
        
        public int TotalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        
        public decimal TotalExcl { get; set; }
        public decimal TotalVat { get; set; }
        public decimal TotalIncl { get; set; }
        
        public List<ProvisionsDetailItemDto> Items { get; set; } = new List<ProvisionsDetailItemDto>();
    }

    // ========================================================================
    //  Telegram Settings (Per-tenant)
    // ========================================================================

    public class TelegramSettingsDto
    {
        public bool Enabled { get; set; }
        public string? BotToken { get; set; }
        public string? BotUsername { get; set; }
        /// <summary>
        /// New settings default to "HYBRID" dispatch with both notification flags on.
        /// </summary>
        public string DispatchMode { get; set; } = "HYBRID"; // TRUCK_SPECIFIC, DIESEL_WASHBAY, HYBRID
        public bool NotifyDieselControllers { get; set; } = true;
        public bool NotifyWashbayCreator { get; set; } = true;
        public string? WebhookSecret { get; set; }
        public string? WebhookUrl { get; set; }
        /// <summary>
        /// WebhookConfigured and WebhookLastError are separate fields. A stored error does not by
        /// itself clear the configured flag here.
        /// </summary>
        public bool WebhookConfigured { get; set; }
        public string? WebhookLastError { get; set; }
    }

    public class TelegramTestResult
    {
        public bool Success { get; set; }
        public string? BotId { get; set; }
        public string? BotUsername { get; set; }
        public string? BotFirstName { get; set; }
        public string? Message { get; set; }
    }

    public class TelegramTruckSession
    {
        public string RegNo { get; set; } = string.Empty;
        public long TelegramChatId { get; set; }
        public string? DriverName { get; set; }
        public string? DriverCell { get; set; }
        public DateTime PairedAt { get; set; }
        public DateTime LastActiveAt { get; set; }
    }

    /// <summary>
    /// The API shape of a paired session. It names the phone DriverPhone where TelegramTruckSession
    /// uses DriverCell, and its dates are nullable. Paired defaults to true.
    /// </summary>
    public class TelegramTruckSessionDto
    {
        public string RegNo { get; set; } = string.Empty;
        public bool Paired { get; set; } = true;
        public long TelegramChatId { get; set; }
        public string? DriverName { get; set; }
        public string? DriverPhone { get; set; }
        public DateTime? PairedAt { get; set; }
        public DateTime? LastActiveAt { get; set; }
    }

    public class TelegramTruckSignOutRequest
    {
        public string? Reason { get; set; }
    }

    /// <summary>
    /// ExpiresAt and Status are stored separately. Nothing in this type switches Status to
    /// "EXPIRED" when ExpiresAt passes. The claim fields are nullable and stay empty until a caller
    /// sets them.
    /// </summary>
    public class TelegramDispatchedLink
    {
        public string Token { get; set; } = string.Empty;
        public string? SubCode { get; set; }
        public string EntityType { get; set; } = "LOAD"; // LOAD, FUEL
        public string EntityId { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public long? ClaimedChatId { get; set; }
        public string? ClaimedDriverName { get; set; }
        public string Status { get; set; } = "ACTIVE"; // ACTIVE, CLAIMED, EXPIRED, VOID
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
    }

    /// <summary>
    /// Carries both a single SentChatId and a SentChatIds list, alongside the recipient type and
    /// names, so one result can describe one recipient or several.
    /// </summary>
    public class TelegramDispatchResult
    {
        public bool Success { get; set; }
        public string? DeepLinkUrl { get; set; }
        public string? Message { get; set; }
        public long? SentChatId { get; set; }
        public string? RecipientType { get; set; } // "TRUCK", "WASHBAY_ADMIN", "DIESEL_CONTROLLER"
        public List<string>? RecipientNames { get; set; }
        public List<long>? SentChatIds { get; set; }
    }

    /// <summary>
    /// Binds Telegram's document object, whose JSON keys are snake_case. The JsonPropertyName
    /// attributes map those keys for System.Text.Json only. Another serializer would ignore them.
    /// </summary>
    public class TelegramDocument
    {
        [JsonPropertyName("file_id")]
        public string FileId { get; set; } = string.Empty;

        [JsonPropertyName("file_unique_id")]
        public string FileUniqueId { get; set; } = string.Empty;

        [JsonPropertyName("file_name")]
        public string? FileName { get; set; }

        [JsonPropertyName("mime_type")]
        public string? MimeType { get; set; }

        /// <summary>
        /// Nullable because the size may be absent from the incoming JSON. FileName and MimeType
        /// are nullable for the same reason, and in that case they stay null rather than empty.
        /// </summary>
        [JsonPropertyName("file_size")]
        public long? FileSize { get; set; }
    }
}
