/*
 * Plain data shapes for the Ai register: a list row, a detail record built on it with its child
 * collections, create and update requests, small lookup payloads, and two filtered report forms
 * that each return detail rows, grouped summaries and totals. None of the types hold logic, so
 * every value is set and read elsewhere. Inheritance links the pairs that share fields:
 * AiRegisterDetail extends AiRegisterListItem and UpdateAiRegisterRequest extends
 * CreateAiRegisterRequest, so a field added to either base appears in both. Child rows point back
 * to their register record through AiNo, or AiNumber for assessors, and every list property starts
 * empty rather than null.
 */
namespace Talnomex.Dashboard.Backend.Models;

/// <summary>
/// One row per register record for listings. TotalCostExcl, VehicleCount and EmployeeCount are
/// non-nullable, so a row built without them reads 0 rather than null.
/// </summary>
public class AiRegisterListItem
{
    public int AutoNo { get; set; }
    public string? NcrNo { get; set; }
    public string? Title { get; set; }
    public DateTime? AiDate { get; set; }
    /// <summary>
    /// Held as TimeSpan? here but as string? in CreateAiRegisterRequest, so whatever maps a request
    /// to this shape has to convert between the two.
    /// </summary>
    public TimeSpan? AiTime { get; set; }
    /// <summary>
    /// Status flags such as ClosedOff, ToBeReviewed, Reviewed and the *Completed fields are
    /// strings, not bools. Elsewhere in this file the matching fields default to "N".
    /// </summary>
    public string? ClosedOff { get; set; }
    public DateTime? CoDate { get; set; }
    public string? Place { get; set; }
    public int? SiteNo { get; set; }
    public string? SiteName { get; set; }
    public int? ProvinceNo { get; set; }
    public string? ProvinceName { get; set; }
    public int? CityNo { get; set; }
    public string? CityName { get; set; }
    public int? AiCauseType { get; set; }
    public string? CauseName { get; set; }
    public string? DebCode { get; set; }
    public string? DebName { get; set; }
    public string? DebContact { get; set; }
    /// <summary>
    /// The three Ncr kind flags are separate strings, so this type allows more than one of them to
    /// be set on the same record.
    /// </summary>
    public string? NcrIncident { get; set; }
    public string? NcrAccident { get; set; }
    public string? NcrNcr { get; set; }
    public string? ToBeReviewed { get; set; }
    public DateTime? ToBeReviewedDate { get; set; }
    public string? Reviewed { get; set; }
    public DateTime? ReviewedDate { get; set; }
    public string? ReviewedUser { get; set; }
    public string? ToNcr { get; set; }
    public string? Insurance { get; set; }
    public string? InsuranceCompleted { get; set; }
    public string? NcrCompleted { get; set; }
    public string? NonComCompleted { get; set; }
    public string? CauseCompleted { get; set; }
    public string? RiskCompleted { get; set; }
    public string? ActionsCompleted { get; set; }
    public string? CorrectCompleted { get; set; }
    public decimal TotalCostExcl { get; set; }
    public int VehicleCount { get; set; }
    public int EmployeeCount { get; set; }
}

/// <summary>
/// Inherits every list field, so a detail response is a list row plus the fields and child
/// collections below. Code that fills a list row can therefore fill the base part of a detail too.
/// </summary>
public class AiRegisterDetail : AiRegisterListItem
{
    public string? CaseNo { get; set; }
    public string? ObarNo { get; set; }
    public string? PoliceStation { get; set; }
    public string? PoliceContract { get; set; }
    public string? PoliceOfficer { get; set; }
    public string? InsuranceNo { get; set; }
    public DateTime? InsuranceDate { get; set; }
    public string? DebTel { get; set; }
    public string? DebNcr { get; set; }
    public DateTime? DebDate { get; set; }
    public int? AiType { get; set; }
    public string? InvOfficer { get; set; }
    public string? InvOfficerCap { get; set; }
    public DateTime? InvOfficerDate { get; set; }
    public string? AuthContact { get; set; }
    public string? AuthContactCap { get; set; }
    public DateTime? AuthContactDate { get; set; }
    public string? InvOfficerSign { get; set; }
    public string? AuthContactSign { get; set; }
    /// <summary>
    /// The name ReveiweNonCom is kept as written; UpdateAiRegisterRequest uses the same spelling,
    /// so binding between the two depends on it matching.
    /// </summary>
    public string? ReveiweNonCom { get; set; }
    public DateTime? InsuranceComDate { get; set; }
    public DateTime? NcrComDate { get; set; }
    public string? Comments { get; set; }
    /// <summary>
    /// Each of the six text sections starts as a fresh AiTextSectionDto with Completed "N". A
    /// detail that never loads a section still serializes it as an object, not as null.
    /// </summary>
    public AiTextSectionDto NonConformance { get; set; } = new();
    public AiTextSectionDto RootCause { get; set; } = new();
    public AiTextSectionDto Risk { get; set; } = new();
    public AiTextSectionDto ImmediateActions { get; set; } = new();
    public AiTextSectionDto CorrectiveActions { get; set; } = new();
    public AiTextSectionDto Review { get; set; } = new();
    /// <summary>
    /// Child collections start as empty lists. A record with no vehicles, injuries or costs
    /// therefore gives [] rather than null.
    /// </summary>
    public List<AiVehicleDto> Vehicles { get; set; } = [];
    public List<AiTrailerDto> Trailers { get; set; } = [];
    public List<AiEmployeeDto> Employees { get; set; } = [];
    public List<AiCompanyDto> Companies { get; set; } = [];
    public List<Ai3rdPartyDto> ThirdParties { get; set; } = [];
    public List<AiInjuryDto> Injuries { get; set; } = [];
    public List<AiCostDto> Costs { get; set; } = [];
    public List<AiAssessorDto> Assessors { get; set; } = [];
    public List<AiTeamDto> Team { get; set; } = [];
    /// <summary>
    /// Annexures carry their own Files list, so annexure files are nested one level deeper than the
    /// other children.
    /// </summary>
    public List<AiAnnexureDto> Annexures { get; set; } = [];
    /// <summary>
    /// Each link is a FromNcr/ToNcr pair of record numbers with their display NcrNo strings.
    /// </summary>
    public List<AiRegisterFromDto> LinkedNcrs { get; set; } = [];
}

/// <summary>
/// One free-text section of a register record. AiNo ties it to its parent, and Completed defaults
/// to "N" until set.
/// </summary>
public class AiTextSectionDto
{
    public int AutoNo { get; set; }
    public int AiNo { get; set; }
    public string? Description { get; set; }
    public DateTime? Date { get; set; }
    public string? UserCode { get; set; }
    public string Completed { get; set; } = "N";
}

/// <summary>
/// One vehicle involved in a register record, tied to the parent by AiNo.
/// </summary>
public class AiVehicleDto
{
    public int AutoNo { get; set; }
    public int AiNo { get; set; }
    public string? TruckReg { get; set; }
    public DateTime? TruckCofDate { get; set; }
    public string? TruckFleetNo { get; set; }
    public string? SubCode { get; set; }
    public string? SubName { get; set; }
}

/// <summary>
/// Trailers sit in their own flat list on AiRegisterDetail rather than inside AiVehicleDto. TruckNo
/// and PosNo are nullable and may be left unset.
/// </summary>
public class AiTrailerDto
{
    public int AutoNo { get; set; }
    public int AiNo { get; set; }
    public int? TruckNo { get; set; }
    public string? TrailerRegNo { get; set; }
    public string? TrailerFleetNo { get; set; }
    public DateTime? TrailerCofDate { get; set; }
    public int? PosNo { get; set; }
}

public class AiEmployeeDto
{
    public int AutoNo { get; set; }
    public int AiNo { get; set; }
    public string? SubCode { get; set; }
    public string? SubName { get; set; }
    public string? DriverNo { get; set; }
    public string? DriverName { get; set; }
    public string? DriverLic { get; set; }
    public DateTime? DriverLicDate { get; set; }
    public DateTime? DriverPdpDate { get; set; }
    public string? DriverPassport { get; set; }
    public DateTime? DriverPassportDate { get; set; }
    public string? DriverWorksPermit { get; set; }
    public DateTime? DriverWorksPermitDate { get; set; }
    public string? DriverLicCode { get; set; }
    /// <summary>
    /// DriverAge is a nullable decimal, so it can hold a fractional value or be absent.
    /// </summary>
    public decimal? DriverAge { get; set; }
    public DateTime? DriverMedicalDate { get; set; }
    public DateTime? DriverInductionDate { get; set; }
    public string? DriverId { get; set; }
}

public class AiCompanyDto
{
    public int AutoNo { get; set; }
    public int AiNo { get; set; }
    public string? SubCode { get; set; }
    public string? SubName { get; set; }
    public string? SubContact { get; set; }
    public string? SubTel { get; set; }
    public DateTime? SubDate { get; set; }
    /// <summary>
    /// SubPrinciple is a non-null string flag that defaults to "N".
    /// </summary>
    public string SubPrinciple { get; set; } = "N";
}

public class Ai3rdPartyDto
{
    public int AutoNo { get; set; }
    public int AiNo { get; set; }
    public string? Title { get; set; }
    public string? Info { get; set; }
}

/// <summary>
/// Lookup entry for injury types. Description defaults to an empty string, so it is never null
/// unless set so.
/// </summary>
public class AiInjTypeLookupDto
{
    public int AutoNo { get; set; }
    public string Description { get; set; } = string.Empty;
}

public class AiInjuryDto
{
    public int AutoNo { get; set; }
    public int AiNo { get; set; }
    public int? InjType { get; set; }
    public string? InjTypeName { get; set; }
    /// <summary>
    /// InCount is nullable, so an injury row can omit a count entirely instead of sending 0.
    /// </summary>
    public int? InCount { get; set; }
}

public class AiCostDto
{
    /// <summary>
    /// The key here is named AutoInc, unlike the AutoNo used by the sibling types. Code that reads
    /// keys by name must use AutoInc for cost rows.
    /// </summary>
    public int AutoInc { get; set; }
    public int AiNo { get; set; }
    public int? CostType { get; set; }
    public string? CostTypeName { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// The three amounts are stored independently. Nothing in this type keeps AmountIncl equal to
    /// AmountExcl plus AmountVat, so 100 and 15 do not force 115.
    /// </summary>
    public decimal? AmountExcl { get; set; }
    public decimal? AmountVat { get; set; }
    public decimal? AmountIncl { get; set; }
    public string? QuoteNo { get; set; }
    public string? OrderNo { get; set; }
    public string? InvoiceNo { get; set; }
    public string? RegNo { get; set; }
    public string? EmpNo { get; set; }
    public string? SubCode { get; set; }
    public string? TrailerReg { get; set; }
    /// <summary>
    /// Order and invoice tracking flags are non-null strings defaulting to "N".
    /// </summary>
    public string OrderConfirm { get; set; } = "N";
    public string OrderScanned { get; set; } = "N";
    public string InvoicedScanned { get; set; } = "N";
}

/// <summary>
/// File metadata for a cost row, linked through AiCostNo and holding no content. No type in this
/// file holds a list of these, so they are not part of AiRegisterDetail.
/// </summary>
public class AiCostFileDto
{
    public int AutoNo { get; set; }
    public int AiCostNo { get; set; }
    public int? FileType { get; set; }
    public string? FileDisplayName { get; set; }
    public DateTime? ScanDate { get; set; }
    public long? FileSize { get; set; }
}

public class AiAssessorDto
{
    public int AutoNo { get; set; }
    /// <summary>
    /// Assessor rows link to their register record through AiNumber rather than AiNo.
    /// </summary>
    public int AiNumber { get; set; }
    public string? Reason { get; set; }
    public string? InvoiceNo { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public decimal? AmountExcl { get; set; }
    public decimal? AmountVat { get; set; }
    public decimal? AmountIncl { get; set; }
    public string? OrderNo { get; set; }
    public string? QuoteNo { get; set; }
    /// <summary>
    /// QuoteAmount and OrderAmount sit beside the invoice amounts as separate nullable values, and
    /// no relation between them is enforced here.
    /// </summary>
    public decimal? QuoteAmount { get; set; }
    public decimal? OrderAmount { get; set; }
    public string? AssessorCode { get; set; }
    public string? AssessorName { get; set; }
    /// <summary>
    /// Billed is a non-null string flag that defaults to "N".
    /// </summary>
    public string Billed { get; set; } = "N";
}

/// <summary>
/// File metadata for an assessor row, linked through AiAssessorNo. Like AiCostFileDto, it is held
/// by no list in this file.
/// </summary>
public class AiAssessorFileDto
{
    public int AutoNo { get; set; }
    public int AiAssessorNo { get; set; }
    public int? FileType { get; set; }
    public string? FileDisplayName { get; set; }
    public DateTime? ScanDate { get; set; }
    public long? FileSize { get; set; }
}

public class AiTeamDto
{
    public int AutoNo { get; set; }
    public int AiNo { get; set; }
    public string? Name { get; set; }
    public string? Title { get; set; }
}

public class AiAnnexureDto
{
    public int AutoNo { get; set; }
    public int AiNo { get; set; }
    public string? TitleShort { get; set; }
    public string? TitleName { get; set; }
    /// <summary>
    /// SortOrder is nullable and nothing here orders the Annexures list by it.
    /// </summary>
    public int? SortOrder { get; set; }
    public int? TypeSelect { get; set; }
    public List<AiAnnexureFileDto> Files { get; set; } = [];
}

/// <summary>
/// AiAnnexuresNo is nullable, so a file row can exist without a parent annexure number. The
/// optional driver, vehicle and section fields let a file refer to a driver or registration.
/// </summary>
public class AiAnnexureFileDto
{
    public int AutoNo { get; set; }
    public int? AiAnnexuresNo { get; set; }
    public string? Title { get; set; }
    public string? FileExt { get; set; }
    public string? FileName { get; set; }
    public string? DriverNo { get; set; }
    public int? DriverSection { get; set; }
    public string? RegNo { get; set; }
    public int? VehicleSection { get; set; }
    public int? FileSection { get; set; }
    public string? FullNames { get; set; }
}

/// <summary>
/// FromNcr and ToNcr are record numbers, while FromNcrNo and ToNcrNo carry the matching display
/// strings.
/// </summary>
public class AiRegisterFromDto
{
    public int FromNcr { get; set; }
    public int ToNcr { get; set; }
    public string? FromNcrNo { get; set; }
    public string? ToNcrNo { get; set; }
    public string? Title { get; set; }
    public DateTime? AiDate { get; set; }
}

/// <summary>
/// One report line with separate quote, order and invoice amounts, each next to its own number
/// string.
/// </summary>
public class AiCostReportItemDto
{
    public int AutoNo { get; set; }
    public string? DescType { get; set; }
    public string? Description { get; set; }
    public decimal? QuoteAmount { get; set; }
    public string? QuoteNo { get; set; }
    public decimal? OrderAmount { get; set; }
    public string? OrderNo { get; set; }
    public decimal? InvoiceAmount { get; set; }
    public string? InvoiceNo { get; set; }
}

/// <summary>
/// Flattens the six text sections into Text, Date and Completed fields. Review also carries
/// ReviewUserCode, matching AiTextSectionDto.UserCode. No record number is part of the body.
/// </summary>
public class CreateAiRegisterRequest
{
    /// <summary>
    /// The "N" defaults apply only when a property is absent from the input. These properties are
    /// nullable, so an explicit null replaces the default.
    /// </summary>
    public string? NcrIncident { get; set; } = "N";
    public string? NcrAccident { get; set; } = "N";
    public string? NcrNcr { get; set; } = "N";
    public string? Title { get; set; }
    public DateTime? AiDate { get; set; }
    /// <summary>
    /// AiTime arrives as a string, unlike the TimeSpan? on AiRegisterListItem.
    /// </summary>
    public string? AiTime { get; set; }
    public string? Place { get; set; }
    public int? SiteNo { get; set; }
    public int? ProvinceNo { get; set; }
    public int? CityNo { get; set; }
    public int? AiType { get; set; }
    public int? AiCauseType { get; set; }
    public string? DebCode { get; set; }
    public string? DebContact { get; set; }
    public string? DebTel { get; set; }
    public string? DebNcr { get; set; }
    public DateTime? DebDate { get; set; }
    public string? CaseNo { get; set; }
    public string? ObarNo { get; set; }
    public string? PoliceStation { get; set; }
    public string? PoliceOfficer { get; set; }
    public string? PoliceContract { get; set; }
    public string? InsuranceNo { get; set; }
    public DateTime? InsuranceDate { get; set; }
    public string? Comments { get; set; }
    public string? InvOfficer { get; set; }
    public string? InvOfficerCap { get; set; }
    public DateTime? InvOfficerDate { get; set; }
    public string? AuthContact { get; set; }
    public string? AuthContactCap { get; set; }
    public DateTime? AuthContactDate { get; set; }
    public string? NonConformanceText { get; set; }
    public DateTime? NonConformanceDate { get; set; }
    public string? NonConformanceCompleted { get; set; }
    public string? RootCauseText { get; set; }
    public DateTime? RootCauseDate { get; set; }
    public string? RootCauseCompleted { get; set; }
    public string? RiskText { get; set; }
    public DateTime? RiskDate { get; set; }
    /// <summary>
    /// RiskSectionCompleted pairs with RiskText and RiskDate like the other section Completed
    /// fields. RiskCompleted is a separate field with the same name as the one on
    /// AiRegisterListItem.
    /// </summary>
    public string? RiskSectionCompleted { get; set; }
    public string? RiskCompleted { get; set; }
    public string? ImmediateActionsText { get; set; }
    public DateTime? ImmediateActionsDate { get; set; }
    public string? ImmediateActionsCompleted { get; set; }
    public string? CorrectiveActionsText { get; set; }
    public DateTime? CorrectiveActionsDate { get; set; }
    public string? CorrectiveActionsCompleted { get; set; }
    public string? ReviewText { get; set; }
    public DateTime? ReviewDate { get; set; }
    public string? ReviewCompleted { get; set; }
    public string? ReviewUserCode { get; set; }
}

/// <summary>
/// Adds the close-off, sign, review and completion fields to everything in CreateAiRegisterRequest,
/// so these can only arrive through an update body.
/// </summary>
public class UpdateAiRegisterRequest : CreateAiRegisterRequest
{
    public string? ClosedOff { get; set; }
    public DateTime? CoDate { get; set; }
    public string? InvOfficerSign { get; set; }
    public string? AuthContactSign { get; set; }
    public string? ToBeReviewed { get; set; }
    public DateTime? ToBeReviewedDate { get; set; }
    public string? Reviewed { get; set; }
    public DateTime? ReviewedDate { get; set; }
    public string? ReviewedUser { get; set; }
    public string? ReveiweNonCom { get; set; }
    public string? NonComCompleted { get; set; }
    public string? CauseCompleted { get; set; }
    public string? ActionsCompleted { get; set; }
    public string? CorrectCompleted { get; set; }
    public string? InsuranceCompleted { get; set; }
    public string? NcrCompleted { get; set; }
    public DateTime? InsuranceComDate { get; set; }
    public DateTime? NcrComDate { get; set; }
    public string? Insurance { get; set; }
}

/// <summary>
/// Code is nullable here. AiCauseTypeRequest carries only Name and Description, so a new cause type
/// has no code in its request.
/// </summary>
public class AiCauseTypeDto
{
    public int? Code { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}

public class AiCauseTypeRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Body with a single nullable field naming the cause type to set on a record.
/// </summary>
public class AiCauseTypeUpdateRequest
{
    public int? AiCauseType { get; set; }
}

public class AiInjuryTypeRequest
{
    public string? Description { get; set; }
}

/// <summary>
/// Province and city lookups share the same shape: a numeric AutoNo and a nullable Description.
/// </summary>
public class AiProvinceDto
{
    public int AutoNo { get; set; }
    public string? Description { get; set; }
}

public class AiProvinceRequest
{
    public string? Description { get; set; }
}

public class AiCityDto
{
    public int AutoNo { get; set; }
    public string? Description { get; set; }
}

public class AiCityRequest
{
    public string? Description { get; set; }
}

/// <summary>
/// Dates are DateTime? here. FleetType and GroupType keep 2 and 4 when the input omits them, and
/// ReportMode falls back to 0.
/// </summary>
public class AiTypesReportRequest
{
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public string? SubCode { get; set; }
    public string? ClientCode { get; set; }
    public string? TruckReg { get; set; }
    public string? DriverNo { get; set; }
    public int? SiteNo { get; set; }
    public int FleetType { get; set; } = 2;
    public int GroupType { get; set; } = 4;
    public int ReportMode { get; set; }
}

/// <summary>
/// NcrNo and AiTypeName default to empty strings and ClosedOff to "N", so these three are never
/// null in a new row.
/// </summary>
public class AiTypesReportItemDto
{
    public int AutoNo { get; set; }
    public int AiType { get; set; }
    public string AiTypeName { get; set; } = string.Empty;
    public DateTime? AiDate { get; set; }
    public string? Title { get; set; }
    public string NcrNo { get; set; } = string.Empty;
    public string ClosedOff { get; set; } = "N";
    public string? DebCode { get; set; }
    public string? DebName { get; set; }
    public string? SubCode { get; set; }
    public string? SubName { get; set; }
    public string? RegNo { get; set; }
    public string? DriverCode { get; set; }
    public string? DriverName { get; set; }
    public string? SiteName { get; set; }
}

/// <summary>
/// GroupKey and GroupName are plain strings, so one shape serves every grouping. The count fields
/// and ResolutionRatePct arrive already computed.
/// </summary>
public class AiTypesSummaryGroupDto
{
    public int AiType { get; set; }
    public string AiTypeName { get; set; } = string.Empty;
    public string GroupKey { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public int AiCount { get; set; }
    public int CoCount { get; set; }
    public int OpenCount { get; set; }
    public decimal ResolutionRatePct { get; set; }
}

/// <summary>
/// Whole-report figures for the types report. Counts are ints and ResolutionRatePct is a decimal.
/// </summary>
public class AiTypesReportTotalsDto
{
    public int TotalRecords { get; set; }
    public int TotalClosed { get; set; }
    public int TotalOpen { get; set; }
    public int TotalIncidents { get; set; }
    public int TotalAccidents { get; set; }
    public int TotalNcrs { get; set; }
    public int TotalIncidentNcrs { get; set; }
    public int TotalAccidentNcrs { get; set; }
    public decimal ResolutionRatePct { get; set; }
}

/// <summary>
/// Company is typed object?, so any shape can be returned in it. The text fields default to empty
/// strings rather than null.
/// </summary>
public class AiTypesReportResponseDto
{
    public object? Company { get; set; }
    public List<AiTypesReportItemDto> Details { get; set; } = [];
    public List<AiTypesSummaryGroupDto> Summaries { get; set; } = [];
    public AiTypesReportTotalsDto Totals { get; set; } = new();
    public string DateRangeText { get; set; } = string.Empty;
    public string SiteText { get; set; } = string.Empty;
    public string FleetText { get; set; } = string.Empty;
    public string GroupText { get; set; } = string.Empty;
}

/// <summary>
/// Option lists for the report filters, each starting empty.
/// </summary>
public class AiTypesLookupsDto
{
    public List<AiLookupOptionDto> Sites { get; set; } = [];
    public List<AiLookupOptionDto> Subcontractors { get; set; } = [];
    public List<AiLookupOptionDto> Clients { get; set; } = [];
    public List<AiLookupOptionDto> Trucks { get; set; } = [];
    public List<AiLookupOptionDto> Drivers { get; set; } = [];
}

/// <summary>
/// Code and Name default to empty strings. SubCode is optional and lets an option carry a SubCode
/// beside its own Code.
/// </summary>
public class AiLookupOptionDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? SubCode { get; set; }
}

/// <summary>
/// Unlike AiTypesReportRequest, the dates are strings and the site is a SiteCode string instead of
/// an int SiteNo. GroupBy takes the place of GroupType, and both defaults stay 2 and 4.
/// </summary>
public class AiTypesCostReportRequest
{
    public string? DateFrom { get; set; }
    public string? DateTo { get; set; }
    public string? SiteCode { get; set; }
    public string? SubCode { get; set; }
    public int FleetType { get; set; } = 2;
    public int GroupBy { get; set; } = 4;
    public string? FilterKey { get; set; }
}

/// <summary>
/// Adds a cost line to the fields of AiTypesReportItemDto. CostId is nullable, while Cost is a
/// non-null decimal that reads 0 when unset.
/// </summary>
public class AiTypesCostReportItemDto
{
    public int AutoNo { get; set; }
    public int? CostId { get; set; }
    public int AiType { get; set; }
    public string AiTypeName { get; set; } = string.Empty;
    public DateTime? AiDate { get; set; }
    public string? Title { get; set; }
    public string NcrNo { get; set; } = string.Empty;
    public string ClosedOff { get; set; } = "N";
    public string? DebCode { get; set; }
    public string? DebName { get; set; }
    public string? SubCode { get; set; }
    public string? SubName { get; set; }
    public string? RegNo { get; set; }
    public string? DriverCode { get; set; }
    public string? DriverName { get; set; }
    public string? SiteName { get; set; }
    public string? CostType { get; set; }
    public string? CostDesc { get; set; }
    public decimal Cost { get; set; }
    public string? QuoteNo { get; set; }
    public string? OrderNo { get; set; }
    public string? InvoiceNo { get; set; }
}

/// <summary>
/// Adds optional SubCode, DebCode, TruckReg and DriverNo to the summary fields, along with Cost and
/// AvgCostPerAi. All of these arrive already computed.
/// </summary>
public class AiTypesCostSummaryGroupDto
{
    public int AiType { get; set; }
    public string AiTypeName { get; set; } = string.Empty;
    public string GroupKey { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string? SubCode { get; set; }
    public string? DebCode { get; set; }
    public string? TruckReg { get; set; }
    public string? DriverNo { get; set; }
    public int AiCount { get; set; }
    public int CoCount { get; set; }
    public int OpenCount { get; set; }
    public decimal Cost { get; set; }
    public decimal AvgCostPerAi { get; set; }
    public decimal ResolutionRatePct { get; set; }
}

/// <summary>
/// Pairs each category count with a matching cost total. Also adds TotalCost and AvgCostPerRecord
/// for the whole report.
/// </summary>
public class AiTypesCostReportTotalsDto
{
    public int TotalRecords { get; set; }
    public decimal TotalCost { get; set; }
    public int TotalClosed { get; set; }
    public int TotalOpen { get; set; }
    public int TotalIncidents { get; set; }
    public decimal TotalIncidentCost { get; set; }
    public int TotalAccidents { get; set; }
    public decimal TotalAccidentCost { get; set; }
    public int TotalNcrs { get; set; }
    public decimal TotalNcrCost { get; set; }
    public int TotalIncidentNcrs { get; set; }
    public decimal TotalIncidentNcrCost { get; set; }
    public int TotalAccidentNcrs { get; set; }
    public decimal TotalAccidentNcrCost { get; set; }
    public decimal ResolutionRatePct { get; set; }
    public decimal AvgCostPerRecord { get; set; }
}

/// <summary>
/// Has the same layout as AiTypesReportResponseDto but uses the cost versions of the detail,
/// summary and totals types.
/// </summary>
public class AiTypesCostReportResponseDto
{
    public object? Company { get; set; }
    public List<AiTypesCostReportItemDto> Details { get; set; } = [];
    public List<AiTypesCostSummaryGroupDto> Summaries { get; set; } = [];
    public AiTypesCostReportTotalsDto Totals { get; set; } = new();
    public string DateRangeText { get; set; } = string.Empty;
    public string SiteText { get; set; } = string.Empty;
    public string FleetText { get; set; } = string.Empty;
    public string GroupText { get; set; } = string.Empty;
}
