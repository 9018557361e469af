/*
 * Defines the JSON shapes that the asset register controller exchanges with clients. They cover
 * vehicle rows and saves, installment schedules, axle and scanned-document data, trailer
 * compartments and products, lookups, registration replacement, finance houses and permits. The
 * controller partial declared here adds no members. Several DTOs expose alias properties that read
 * and write one shared value, so a client may send either field name. Initializers give defaults
 * for fields a client leaves out, while value-type fields without one fall back to zero, false or
 * DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AssetRegisterController : ControllerBase
    {
    }

    // ── DTOs ────────────────────────────────────────────────────────────────

    public class VehicleInstallmentSaveDto
    {
        /// <summary>
        /// AutoNo becomes 0 when the client omits it. The finance flags below start at "N" and the
        /// journal number and remarks at empty, so none of these strings is null unless a client
        /// sends null explicitly.
        /// </summary>
        public int AutoNo { get; set; }
        public DateTime? InstallmentDate { get; set; }
        public decimal? InstallmentAmount { get; set; }
        public string FinPeriodClosed { get; set; } = "N";
        public string FinJournalDone { get; set; } = "N";
        public string FinJournalNo { get; set; } = "";
        public string Remarks { get; set; } = "";
    }

    /// <summary>
    /// Payload: { firstInstallmentDate?, paymentTerm? (aka totalInstallmentCount), paymentStructure? (aka structure), forceOverwriteAll? }
    /// </summary>
    public class RecalculateInstallmentsDto
    {
        /// <summary>
        /// Nullable, so an absent first date can be told apart from a supplied one; the installment
        /// count below works the same way.
        /// </summary>
        public DateTime? FirstInstallmentDate { get; set; }

        // Front end sends "paymentTerm"; keep both for compatibility.
        public int? TotalInstallmentCount { get; set; }
        /// <summary>
        /// Alias over TotalInstallmentCount with no storage of its own, so both names read and
        /// write one value. If a payload carries both keys, whichever the serializer assigns last
        /// is kept: {"totalInstallmentCount":24,"paymentTerm":36} read in that order leaves both
        /// properties at 36.
        /// </summary>
        public int? PaymentTerm
        {
            get => TotalInstallmentCount;
            set => TotalInstallmentCount = value;
        }

        // Front end sends "paymentStructure"; allow either name.
        public List<InstallmentTierDto> PaymentStructure { get; set; } = new List<InstallmentTierDto>();
        /// <summary>
        /// Structure returns the very list object held by PaymentStructure, and setting either
        /// replaces that one reference, so a payload with both keys keeps only the last one
        /// assigned. It starts as an empty list, but an explicit JSON null for either key makes it
        /// null.
        /// </summary>
        public List<InstallmentTierDto> Structure
        {
            get => PaymentStructure;
            set => PaymentStructure = value;
        }

        public bool ForceOverwriteAll { get; set; }
    }

    /// <summary>
    /// Pairs an installment amount with a count. Count is an alias for InstallmentCount, so
    /// {"count":12} and {"installmentCount":12} set the same value, and it is 0 when neither is
    /// sent.
    /// </summary>
    public class InstallmentTierDto
    {
        public decimal Installment { get; set; }
        public int InstallmentCount { get; set; }

        // Be lenient: accept either "Count" or "InstallmentCount" from the UI.
        public int Count
        {
            get => InstallmentCount;
            set => InstallmentCount = value;
        }
    }
    
    
    /// <summary>
    /// Every field is nullable, so any of them may be missing from a payload. Description has no
    /// initializer and stays null rather than empty when absent.
    /// </summary>
    public class VehicleAxleConfigDto
    {
        public decimal? GrossAxleMass { get; set; }
        public decimal? MaxMass { get; set; }
        public string Description { get; set; }
        public int? AxleNo { get; set; }
    }

    /// <summary>
    /// ScanType starts at 1 and the string fields at empty. FileSize is a long, so sizes beyond int
    /// range fit, and ScanDate stays null when not given.
    /// </summary>
    public class VehicleScannedDocDto
    {
        public int AutoNo { get; set; }
        public int ScanType { get; set; } = 1;
        public int LinkNo { get; set; }
        public string RegNo { get; set; } = string.Empty;
        public string FileDisplayName { get; set; } = string.Empty;
        public DateTime? ScanDate { get; set; }
        public long FileSize { get; set; }
    }

    /// <summary>
    /// Code and description pair whose strings both default to empty rather than null.
    /// </summary>
    public class TextLookupDto
    {
        public string Code { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Same pair as TextLookupDto plus the company's registration number, kept as a separate type.
    /// </summary>
    public class CompanyLookupDto
    {
        public string Code { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string RegistrationNo { get; set; } = string.Empty;
    }

    /// <summary>
    /// Read shape for one register row, with each code field beside a name field
    /// (CompanyCode/CompanyName, CategoryCode/CategoryName and so on) so a client receives both
    /// together. DangerousGoods, Suspended, FuelManManual and Pbs are strings defaulting to "N"
    /// here, whereas VehicleSaveDto takes them as booleans.
    /// </summary>
    public class AssetRegisterItemDto
    {
        public string RegistrationNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string AssetType { get; set; } = "TRUCK";
        public string CompanyCode { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string Controller { get; set; } = string.Empty;
        public string ControllerName { get; set; } = string.Empty;
        public string AssistantController { get; set; } = string.Empty;
        public string AssistantControllerName { get; set; } = string.Empty;
        public string VinNo { get; set; } = string.Empty;
        public string EngineNo { get; set; } = string.Empty;
        public string Make { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public DateTime? CofDate { get; set; }
        public int ManYear { get; set; }
        public int CategoryCode { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public int SiteCode { get; set; }
        public string SiteName { get; set; } = string.Empty;
        public int VehGroupCode { get; set; }
        public string VehGroupName { get; set; } = string.Empty;
        public int CostGroupCode { get; set; }
        public string CostGroupName { get; set; } = string.Empty;
        public int TankSize { get; set; } = 800;
        public string HasBlower { get; set; } = "N";
        public int BlowerTankCapacity { get; set; } = 100;
        /// <summary>
        /// Unlike the surrounding strings, BlowerMakeModel has no initializer, so it is null unless
        /// assigned.
        /// </summary>
        public string BlowerMakeModel { get; set; }
        public int BlowerCurrentHours { get; set; }
        public int FuelType { get; set; }
        public string FuelTypeName { get; set; } = "50PPM";
        public decimal Gcm { get; set; } = 56.00m;
        public decimal TareWeight { get; set; }
        public decimal PowerOutput { get; set; }
        public decimal Gvm { get; set; }
        public string DangerousGoods { get; set; } = "N";
        public string Suspended { get; set; } = "N";
        public DateTime? SuspendedDate { get; set; }
        public string FuelManManual { get; set; } = "N";
        public string Pbs { get; set; } = "N";
        public string TrailerA { get; set; } = string.Empty;
        public string TrailerB { get; set; } = string.Empty;
        public DateTime? DriveCamExpDate { get; set; }
        public string DriveCamUnitNo { get; set; } = string.Empty;
        public DateTime? TrackingExpDate { get; set; }
        public string TrackingUnitNo { get; set; } = string.Empty;
        public DateTime? BackupExpDate { get; set; }
        public string BackupUnitNo { get; set; } = string.Empty;
        public string InsuranceInventory { get; set; } = string.Empty;
        public int TrailerPos { get; set; } = 1;

        // ── COF flags for frontend color coding ──────────────────────────────────
        public string CofStatus { get; set; } = "UNKNOWN";
        /// <summary>
        /// CofStatus starts as "UNKNOWN" and DaysToCofExpiry as null, and both keep those values
        /// for any row where they are not assigned.
        /// </summary>
        public int? DaysToCofExpiry { get; set; }
    }

    /// <summary>
    /// Write shape for one vehicle that carries the register fields plus acquisition, finance, cost
    /// and trailer data in a single payload.
    /// </summary>
    public class VehicleSaveDto
    {
        /// <summary>
        /// IsEdit is false when omitted. OriginalRegNo is nullable and separate from
        /// RegistrationNo, so an edit payload can carry both the earlier and the new registration.
        /// </summary>
        public bool IsEdit { get; set; }
        public string? OriginalRegNo { get; set; }
        public string RegistrationNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string AssetType { get; set; } = "TRUCK";
        public string CompanyCode { get; set; } = string.Empty;
        public string Controller { get; set; } = string.Empty;
        public string AssistantController { get; set; } = string.Empty;
        public string VinNo { get; set; } = string.Empty;
        public string EngineNo { get; set; } = string.Empty;
        public string Make { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public DateTime? CofDate { get; set; }
        public int ManYear { get; set; }
        public int CategoryCode { get; set; }
        public int SiteCode { get; set; }
        public int VehGroupCode { get; set; }
        public int CostGroupCode { get; set; }
        public int TankSize { get; set; } = 800;
        public string HasBlower { get; set; } = "N";
        public int BlowerTankCapacity { get; set; } = 100;
        public string BlowerMakeModel { get; set; }
        public int BlowerCurrentHours { get; set; }
        public int FuelType { get; set; }
        public decimal Gcm { get; set; } = 56.00m;
        public decimal TareWeight { get; set; }
        public decimal PowerOutput { get; set; }
        public decimal Gvm { get; set; }
        /// <summary>
        /// These four are booleans here but "N"-defaulting strings in AssetRegisterItemDto, and
        /// omitting one sends false.
        /// </summary>
        public bool DangerousGoods { get; set; }
        public bool Suspended { get; set; }
        public bool FuelManManual { get; set; }
        public bool Pbs { get; set; }
        public string InsuranceInventory { get; set; } = string.Empty;
        public string TrailerA { get; set; } = string.Empty;
        public string TrailerB { get; set; } = string.Empty;
        public string DriveCamUnitNo { get; set; } = string.Empty;
        public DateTime? DriveCamExpDate { get; set; }
        public string TrackingUnitNo { get; set; } = string.Empty;
        public DateTime? TrackingExpDate { get; set; }
        public string BackupUnitNo { get; set; } = string.Empty;
        public DateTime? BackupExpDate { get; set; }
        public int TrailerPos { get; set; } = 1;

        // ── Tab 2: Acquisition ────────────────────────────────────────────────────
        public string? CompanyName { get; set; }

        public string Supplier { get; set; } = string.Empty;
        public string PurchRef { get; set; } = string.Empty;
        public DateTime? PurchDate { get; set; }
        public decimal PurchPrice { get; set; }
        public string Buyer { get; set; } = string.Empty;
        public string BuyContact { get; set; } = string.Empty;
        public string SellRef { get; set; } = string.Empty;
        public DateTime? SellDate { get; set; }
        public decimal SellPrice { get; set; }

        /// <summary>
        /// FinHouseNo is 0 when omitted, and CustomFinHouse is nullable free text alongside it.
        /// </summary>
        public int FinHouseNo { get; set; }
        public string? CustomFinHouse { get; set; }
        public decimal InterestRate { get; set; }
        public int PaymentTerm { get; set; }
        public string FinHouseAccNo { get; set; } = string.Empty;
        public DateTime? FirstPaymentDate { get; set; }

        // ── Tab 2: Costs ──────────────────────────────────────────────────────────
        public decimal AnnualLicCost { get; set; }
        public decimal MonthlyFinCost { get; set; }
        public decimal InsuranceCost { get; set; }
        public decimal GitCost { get; set; }
        public decimal TrackingCost { get; set; }
        public decimal CameraCost { get; set; }
        public decimal ServiceCost { get; set; }
        public decimal TyreCost { get; set; }

        // ── Trailer compartments and products ─────────────────────────────────────
        public int? CompartmentQty { get; set; }
        /// <summary>
        /// Nullable lists, so null means the key was absent or sent as null, which differs from an
        /// empty list. Compartments sits next to CompartmentQty and carries a volume and weight per
        /// compartment number.
        /// </summary>
        public List<TrailerCompartmentItemDto>? Compartments { get; set; }
        /// <summary>
        /// ProductCodes and Products give two shapes for the trailer's product set, either bare
        /// commodity codes or fuller items, and both are null when not sent.
        /// </summary>
        public List<int>? ProductCodes { get; set; }
        public List<TrailerProductItemDto>? Products { get; set; }
    }

    public class TrailerCompartmentItemDto
    {
        public int Compartment { get; set; }
        public decimal? CompVol { get; set; }
        public decimal? CompWeight { get; set; }
    }

    /// <summary>
    /// Standalone compartment payload with the same two fields as on VehicleSaveDto.
    /// </summary>
    public class TrailerCompartmentsSaveDto
    {
        public int? CompartmentQty { get; set; }
        public List<TrailerCompartmentItemDto>? Compartments { get; set; }
    }

    /// <summary>
    /// CommodityCode is 0 if missing, while the name and density are optional and stay null.
    /// </summary>
    public class TrailerProductItemDto
    {
        public int CommodityCode { get; set; }
        public string? CommodityName { get; set; }
        public decimal? Density { get; set; }
    }

    /// <summary>
    /// Product payload with the same two shapes as VehicleSaveDto, with the codes list named
    /// CommodityCodes here.
    /// </summary>
    public class TrailerProductsSaveDto
    {
        public List<int>? CommodityCodes { get; set; }
        public List<TrailerProductItemDto>? Products { get; set; }
    }

    /// <summary>
    /// Both registrations default to empty, so a missing value arrives as "" rather than null.
    /// </summary>
    public class ReplaceRegDto
    {
        public string OldRegNo { get; set; } = string.Empty;
        public string NewRegNo { get; set; } = string.Empty;
    }

    /// <summary>
    /// Takes only a description, which defaults to empty.
    /// </summary>
    public class CreateFinanceHouseDto
    {
        public string Description { get; set; } = string.Empty;
    }

    // ── Permit DTOs ───────────────────────────────────────────────────────────

    public class CreatePermitTypeDto
    {
        /// <summary>
        /// Code is nullable, so a request may leave it out and send only Description.
        /// </summary>
        public int? Code { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Id and PermitCode are plain ints that become 0 when omitted, and RegNo defaults to empty.
    /// </summary>
    public class PermitSaveDto
    {
        public int    Id          { get; set; }
        public int    PermitCode  { get; set; }
        public string RegNo       { get; set; } = string.Empty;
        /// <summary>
        /// ExpDate is not nullable, so a payload without it binds to DateTime.MinValue rather than
        /// null. ApplyDate, Cost, Remarks and ScanAutoNo stay null when missing.
        /// </summary>
        public DateTime ExpDate   { get; set; }
        public DateTime? ApplyDate { get; set; }
        public decimal? Cost      { get; set; }
        public string? Remarks    { get; set; }
        public int? ScanAutoNo    { get; set; }
    }

    /// <summary>
    /// Carries only the new description, with no field naming the permit type it applies to.
    /// </summary>
    public class UpdatePermitTypeDto
    {
        public string Description { get; set; } = string.Empty;
    }
}
