/*
 * Declares the data shapes for employee and driver detail records: employee code changes and their
 * history, scanned documents, employee types and sites, licences, medical conditions, inductions,
 * medicals, trainings and SMS logs. The classes hold only properties, with no behaviour. Many
 * yes/no style values are single-character strings that default to "N" rather than booleans.
 * Several driver records carry a nullable AutoNo and DriverNo plus a Description, so one shape can
 * be used both for new rows without a number and for existing rows joined to their lookup text.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// OldCode and NewCode default to empty strings, so a request body that omits them still binds with
/// non-null values; UserCode stays null when absent.
/// </summary>
public class ChangeEmployeeCodeRequest
{
    public string? UserCode { get; set; }
    public string OldCode { get; set; } = string.Empty;
    public string NewCode { get; set; } = string.Empty;
}

/// <summary>
/// Holds one history entry pairing the current and the previous employee number with the user and
/// time of the change; every property except AutoNo is nullable.
/// </summary>
public class EmpCodeTrackingDto
{
    public int AutoNo { get; set; }
    public string? CurrEmpNo { get; set; }
    public string? OldEmpNo { get; set; }
    public string? UserCode { get; set; }
    public DateTime? DateChanged { get; set; }
}

/// <summary>
/// HasFile is an int rather than a bool, and LinkNo is nullable, so a scan need not link to another
/// record.
/// </summary>
public class DriverScannedDocDto
{
    public int AutoNo { get; set; }
    public int ScanType { get; set; }
    public int? LinkNo { get; set; }
    public DateTime? ScanDate { get; set; }
    public string EmpCode { get; set; } = string.Empty;
    public string? FileDisplayName { get; set; }
    public int HasFile { get; set; }
}

public class EmployeeTypeDto
{
    public int EmpType { get; set; }
}

public class EmployeeTypeMasterDto
{
    public int? Code { get; set; }
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Designated is a single-character flag defaulting to "N".
/// </summary>
public class EmployeeSiteDto
{
    public int SiteCode { get; set; }
    public string Designated { get; set; } = "N";
}

/// <summary>
/// Keeps separate expiry dates for the licence and the PDP, each with its own renew flag; LiceCode
/// defaults to "EC", and every flag property defaults to "N".
/// </summary>
public class DriverLicPdpDto
{
    public int? AutoNo { get; set; }
    public string? DriverNo { get; set; }
    public DateTime? EnteredDate { get; set; }
    public string? EnteredUser { get; set; }
    public DateTime? ExpDate { get; set; }
    public string? LiceNo { get; set; }
    public DateTime? PdpExpDate { get; set; }
    public string LicRenew { get; set; } = "N";
    public string PdpRenew { get; set; } = "N";
    
    public string LiceCode { get; set; } = "EC";
    public string DangerousGoods { get; set; } = "N";
    public string Goods { get; set; } = "N";
    public string Poeple { get; set; } = "N";
}

/// <summary>
/// The last four properties repeat the fields of MedicalConditionLookupDto but are nullable with no
/// defaults, so any value that is not supplied stays null instead of taking the lookup defaults.
/// </summary>
public class DriverMedicalConditionDto
{
    public int? AutoNo { get; set; }
    public string? DriverNo { get; set; }
    public int? MedicalCondition { get; set; }
    public string FollowedUp { get; set; } = "N";
    public DateTime? LastReportDate { get; set; }
    public DateTime? FollowUpDate { get; set; }
    public DateTime? DateFollowedUp { get; set; }
    public string? UserCode { get; set; }
    
    public string? Description { get; set; }
    public int? Intervals { get; set; }
    public string? IntervalType { get; set; }
    public string? CheckValidation { get; set; }
}

/// <summary>
/// A new lookup starts with Intervals 1, IntervalType "M" and CheckValidation "N".
/// </summary>
public class MedicalConditionLookupDto
{
    public string Description { get; set; } = string.Empty;
    public int? Intervals { get; set; } = 1;
    public string IntervalType { get; set; } = "M";
    public string CheckValidation { get; set; } = "N";
}

public class DriverInductionDto
{
    public int? AutoNo { get; set; }
    public string? DriverNo { get; set; }
    public int? InductionNo { get; set; }
    public DateTime? DriverInductionDate { get; set; }
    public DateTime? DriverInductionExpDate { get; set; }
    public string? Description { get; set; }
}

public class InductionLookupDto
{
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// ReportUntilExp is a single-character flag defaulting to "N".
/// </summary>
public class DriverMedicalDto
{
    public int? AutoNo { get; set; }
    public string? DriverNo { get; set; }
    public int? MedicalCode { get; set; }
    public DateTime? MedicalDate { get; set; }
    public DateTime? MedicalExpDate { get; set; }
    public string ReportUntilExp { get; set; } = "N";
    public string? Description { get; set; }
}

public class MedicalLookupDto
{
    public int? Code { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Mandatory { get; set; } = "N";
    public string Suspended { get; set; } = "N";
}

/// <summary>
/// Stores a nullable decimal percentage alongside a symbol and a pass flag that defaults to "N".
/// </summary>
public class DriverTrainingDto
{
    public int? AutoNo { get; set; }
    public string? DriverNo { get; set; }
    public int? TrainingNo { get; set; }
    public DateTime? CompleteDate { get; set; }
    public DateTime? ExpDate { get; set; }
    public decimal? TrainingPerc { get; set; }
    public string? TrainingSymbol { get; set; }
    public string TrainingPass { get; set; } = "N";   
    
    public string? Description { get; set; }
}

public class TrainingLookupDto
{
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// SmsTime is kept as a string separate from the SmsDate value.
/// </summary>
public class DriverSmsLogDto
{
    public int? SmsLogNo { get; set; }
    public string? DriverNo { get; set; }
    public DateTime? SmsDate { get; set; }
    public string? SmsTime { get; set; }
    public string? DriverCell { get; set; }
    public string? SmsMessage { get; set; }
    public string? UserCode { get; set; }
    public string? SendCellPhone { get; set; }
    public string? SlnName { get; set; }
}
