/*
 * Declares plain data-transfer classes for vehicle records: licence and certificate dates, trailer
 * lookups, service intervals and logs, accounting codes, and daily checklists. They hold only
 * auto-properties, with no behaviour or validation, so any rule about which fields must be filled
 * belongs to the code that reads them. Property initializers supply defaults, so a field left out
 * of an incoming payload keeps its initializer value. Non-nullable value types without an
 * initializer fall back to their type defaults.
 */
using System;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// DTO for vehicle license/cof date save operations
    /// </summary>
    public class VehicleLicenseSaveDto
    {
        /// <summary>
        /// AutoNo is a non-nullable int, so an omitted value arrives as 0 and cannot be told apart
        /// from an explicit 0.
        /// </summary>
        public int AutoNo { get; set; }
        public string RegNo { get; set; } = string.Empty;
        /// <summary>
        /// ExpDate is non-nullable, unlike CofDate, so an unset value becomes DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime ExpDate { get; set; }
        public DateTime? CofDate { get; set; }
        public string? CertNo { get; set; }
        public string? TestStation { get; set; }
        public decimal? Cost { get; set; }
        public string? Remarks { get; set; }
        public int? ScanAutoNo { get; set; }
        /// <summary>
        /// Both flags start as true, so a caller that wants them off must send false explicitly;
        /// leaving them out keeps them true.
        /// </summary>
        public bool UpdateAssetMasterDate { get; set; } = true;
        public bool SyncMasterVehicleCofDate { get; set; } = true;
    }

    public class TrailerLookupDto
    {
        public string RegistrationNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string Make { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        /// <summary>
        /// TareWeight has no initializer and so defaults to 0 when not supplied.
        /// </summary>
        public decimal TareWeight { get; set; }
        /// <summary>
        /// TrailerPos starts at 1 rather than 0, so an unset position reads as 1.
        /// </summary>
        public int TrailerPos { get; set; } = 1;
        public string CompanyCode { get; set; } = string.Empty;
        public string AssignedTruckReg { get; set; } = string.Empty;
        public string AssignedTruckFleet { get; set; } = string.Empty;
        public string AssignedPosition { get; set; } = string.Empty;
    };

    /// <summary>
    /// DTO for vehicle service information (intervals, last/next service)
    /// </summary>
    public class VehicleServiceInfoDto
    {
        /// <summary>
        /// Here AssetType is nullable with no default, unlike the log and accounting DTOs, where it
        /// starts as "TRUCK".
        /// </summary>
        public string? AssetType { get; set; }
        /// <summary>
        /// The nullable bool allows three states: true, false, or not given.
        /// </summary>
        public bool? IsTrailer { get; set; }
        public int? ServiceInterval { get; set; }
        public int? ServiceGrace { get; set; }
        public int? ServiceIntervalTime { get; set; }
        public string? ServiceIntervalPeriod { get; set; }
        public int? LastServiceKm { get; set; }
        public DateTime? LastServiceDate { get; set; }
        public int? NextServiceKm { get; set; }
        public DateTime? NextServiceDate { get; set; }
        public int? CurrentKilos { get; set; }
        public string? LastServiceType { get; set; }
        public decimal? ServiceCost { get; set; }
        public string? ServiceType { get; set; }
        public int? KilosService { get; set; }
        public DateTime? DateService { get; set; }
        public DateTime? ServiceDate { get; set; }
        public int? ServiceKilos { get; set; }
        public string? JobCardNo { get; set; }
        public string? InProgress { get; set; }
    }

    /// <summary>
    /// DTO for logging a service record
    /// </summary>
    public class LogServiceRecordDto
    {
        public string AssetType { get; set; } = "TRUCK";
        public bool? IsTrailer { get; set; }
        /// <summary>
        /// DateTime.Today is evaluated each time an instance is built, giving that day's local date
        /// at midnight. Because the property is nullable, a caller can still send null explicitly.
        /// </summary>
        public DateTime? DateService { get; set; } = DateTime.Today;
        /// <summary>
        /// Defaults of 0 kilometres and service type code 1 apply when the caller omits these
        /// fields.
        /// </summary>
        public int? KilosService { get; set; } = 0;
        public int? ServiceTypeCode { get; set; } = 1;
        public string JobCardNo { get; set; } = "";
        /// <summary>
        /// Completed and InProgress hold "Y"/"N" strings rather than bools, defaulting to completed
        /// and not in progress.
        /// </summary>
        public string Completed { get; set; } = "Y";
        public string InProgress { get; set; } = "N";
        /// <summary>
        /// The target fields have no default and stay null unless supplied.
        /// </summary>
        public DateTime? TargetServiceDate { get; set; }
        public int? TargetServiceKilos { get; set; }
        public bool UpdateAssetNextService { get; set; } = true;
    }

    /// <summary>
    /// DTO for vehicle Sage accounting codes
    /// </summary>
    public class VehicleSageInfoDto
    {
        /// <summary>
        /// AssetType defaults to "TRUCK"; every other property here starts as null.
        /// </summary>
        public string AssetType { get; set; } = "TRUCK";
        public bool? IsTrailer { get; set; }
        public string? SageCode { get; set; }
        public string? SoAnalysisCat1 { get; set; }
        public string? SoAnalysisCat2 { get; set; }
        public string? SoAnalysisCat3 { get; set; }
        public string? SageSalesAcc { get; set; }
        public string? SageExpLoads { get; set; }
        public string? SageDieselAcc { get; set; }
        public string? SageMaintAcc { get; set; }
        public string? SageTyresAcc { get; set; }
        public string? SageTollsAcc { get; set; }
        public string? SageWashbAcc { get; set; }
        public string? SageTrucksAcc { get; set; }
        public string? SageMiscAcc { get; set; }
        public string? SageExpAcc { get; set; }
        public string? SageCode2 { get; set; }
        public string? SageSalesAcc2 { get; set; }
        public string? SageDieselAcc2 { get; set; }
        public string? SageMaintAcc2 { get; set; }
        public string? SageTyresAcc2 { get; set; }
        public string? SageTollsAcc2 { get; set; }
        public string? SageWashbAcc2 { get; set; }
        public string? SageTrucksAcc2 { get; set; }
        public string? SageMiscAcc2 { get; set; }
        public string? AssetGlAccount { get; set; }
        public string? HpGlAccount { get; set; }
    }

    /// <summary>
    /// DTO for daily checklist operations
    /// </summary>
    public class DailyChecklistSaveDto
    {
        public string RegNo { get; set; } = string.Empty;
        /// <summary>
        /// ClDate is non-nullable, so an omitted date becomes DateTime.MinValue.
        /// </summary>
        public DateTime ClDate { get; set; }
        public string? ClNumber { get; set; }
        public string? EmployeeCode { get; set; }
        /// <summary>
        /// ClScanned follows the same "Y"/"N" string convention and defaults to "N".
        /// </summary>
        public string ClScanned { get; set; } = "N";
        public string? Notes { get; set; }
    }
}
