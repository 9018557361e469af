/*
 * Declares plain data classes with no behaviour: a lookup item, a month item, a vehicle master
 * row, and raw rows whose properties hold kilo, diesel-slip and load readings. It also declares
 * smaller per-slip and per-load odometer rows, and the per-vehicle result that the group class
 * holds in Vehicles. On the raw rows, dates are nullable DateTime, so a missing date stays null
 * instead of DateTime.MinValue, and most numeric readings are non-nullable and default to zero.
 * The per-vehicle result keeps its dates as strings, and none of these types converts between the
 * two forms.
 */
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Code has the same int type as GroupCode on the other rows, and OwnFleetCount starts at zero
    /// until assigned.
    /// </summary>
    public class OwnFleetComparisonGroupLookupDto
    {
        public int Code { get; set; }

        public string Description { get; set; } = string.Empty;

        public int OwnFleetCount { get; set; }
    }

    /// <summary>
    /// Period, Year, Month and Label are set separately, so changing one does not update the
    /// others.
    /// </summary>
    public class OwnFleetComparisonMonthDto
    {
        public string Period { get; set; } = string.Empty;

        public int Year { get; set; }

        public int Month { get; set; }

        public string Label { get; set; } = string.Empty;

        public bool IsCurrentMonth { get; set; }
    }

    public class OwnFleetTruckMasterRow
    {
        public string RegNo { get; set; } = string.Empty;

        public string FleetNo { get; set; } = string.Empty;

        public string Make { get; set; } = string.Empty;

        public string Model { get; set; } = string.Empty;

        public int GroupCode { get; set; }

        public string GroupName { get; set; } = string.Empty;

        public string SiteName { get; set; } = string.Empty;

        public string CategoryName { get; set; } = string.Empty;
    }

    /// <summary>
    /// The five numbered Flash kilo and date pairs are separate properties rather than a
    /// collection, so code that scans them must read each pair by name. An unset pair reads 0 with
    /// a null date.
    /// </summary>
    public class DashKiloRawRow
    {
        public string RegNo { get; set; } = string.Empty;

        public double StartKilo { get; set; }

        public double EndKilo { get; set; }

        public double Flash1Kilo { get; set; }

        public DateTime? Flash1Date { get; set; }

        public double Flash2Kilo { get; set; }

        public DateTime? Flash2Date { get; set; }

        public double Flash3Kilo { get; set; }

        public DateTime? Flash3Date { get; set; }

        public double Flash4Kilo { get; set; }

        public DateTime? Flash4Date { get; set; }

        public double Flash5Kilo { get; set; }

        public DateTime? Flash5Date { get; set; }

        public int AutoNo { get; set; }

        /// <summary>
        /// Non-nullable here, unlike the property with the same name on LoadsKiloRawRow, so on this
        /// row an absent value cannot be told apart from 0.
        /// </summary>
        public double PrevMonthEndKilo { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }
    }

    /// <summary>
    /// The prior, minimum and maximum odometers and their order numbers are nullable, so "no
    /// reading" stays null and distinct from 0. TotalLiters, TotalCost and OrderCount default to
    /// zero.
    /// </summary>
    public class DieselKiloRawRow
    {
        public string RegNo { get; set; } = string.Empty;

        public double TotalLiters { get; set; }

        /// <summary>
        /// Decimal, unlike the double liter figure, so cost values keep exact base-10 amounts.
        /// </summary>
        public decimal TotalCost { get; set; }

        public int OrderCount { get; set; }

        public double? PriorOdo { get; set; }

        public DateTime? PriorSlipDate { get; set; }

        public int? PriorOrderNo { get; set; }

        public double? MinPeriodOdo { get; set; }

        public DateTime? FirstSlipDate { get; set; }

        public int? FirstOrderNo { get; set; }

        public double? MaxPeriodOdo { get; set; }

        public DateTime? LastSlipDate { get; set; }

        public int? LastOrderNo { get; set; }
    }

    /// <summary>
    /// OrderNo and SlipOdo are non-nullable here, so a row of this type always carries numbers, 0
    /// when unset, and only SlipDate can be null.
    /// </summary>
    public class DieselSlipOdoRow
    {
        public string RegNo { get; set; } = string.Empty;

        public DateTime? SlipDate { get; set; }

        public int OrderNo { get; set; }

        public double SlipOdo { get; set; }
    }

    /// <summary>
    /// The first and last odometers and order numbers are non-nullable, unlike the matching
    /// nullable fields on DieselKiloRawRow, so an unset value reads 0.
    /// </summary>
    public class CurrentMonthDieselSlipsRow
    {
        public string RegNo { get; set; } = string.Empty;

        public double FirstSlipOdo { get; set; }

        public DateTime? FirstSlipDate { get; set; }

        public int FirstOrderNo { get; set; }

        public double LastSlipOdo { get; set; }

        public DateTime? LastSlipDate { get; set; }

        public int LastOrderNo { get; set; }
    }

    /// <summary>
    /// Load identifiers are strings rather than numbers. The odometer and end-kilo fields are
    /// nullable, while the counts, tons and turnover default to zero.
    /// </summary>
    public class LoadsKiloRawRow
    {
        public string RegNo { get; set; } = string.Empty;

        public int LoadCount { get; set; }

        public int LoadsWithOdoCount { get; set; }

        public double TotalTons { get; set; }

        public decimal Turnover { get; set; }

        public double SumLoadKilos { get; set; }

        public double? PrevMonthEndKilo { get; set; }

        public DateTime? PrevLoadDate { get; set; }

        /// <summary>
        /// Declared string?, so null is an expected value here, whereas the first and last numbers
        /// on CurrentMonthLoadSlipsRow default to empty strings.
        /// </summary>
        public string? PrevLoadConNo { get; set; }

        public double? MinLoadOdo { get; set; }

        public DateTime? FirstLoadDate { get; set; }

        public string? FirstLoadConNo { get; set; }

        public double? MaxLoadOdo { get; set; }

        public DateTime? LastLoadDate { get; set; }

        public string? LastLoadConNo { get; set; }
    }
      /// <summary>
      /// One load's end reading. LoadConNo defaults to empty, and only LoadDate may be null.
      /// </summary>
      public class LoadSlipOdoRow
    {
        public string RegNo { get; set; } = string.Empty;

        public string LoadConNo { get; set; } = string.Empty;

        public DateTime? LoadDate { get; set; }

        public double EndKilo { get; set; }
    }

    public class CurrentMonthLoadSlipsRow
    {
        public string RegNo { get; set; } = string.Empty;

        public string FirstLoadConNo { get; set; } = string.Empty;

        public double FirstLoadStartKilo { get; set; }

        public DateTime? FirstLoadDate { get; set; }

        public string LastLoadConNo { get; set; } = string.Empty;

        public double LastLoadEndKilo { get; set; }

        public DateTime? LastLoadDate { get; set; }
    }

    /// <summary>
    /// TotalKilo is stored apart from StartOdo and EndOdo. Setting Start 1000 and End 1250 does not
    /// make it 250 by itself.
    /// </summary>
    public class DetailLoadOdoRow
    {
        public string RegNo { get; set; } = string.Empty;

        public string LoadConNo { get; set; } = string.Empty;

        public DateTime? LoadedDate { get; set; }

        public double StartOdo { get; set; }

        public double EndOdo { get; set; }

        public double TotalKilo { get; set; }
    }

    /// <summary>
    /// A two-field row that keys one non-nullable reading by RegNo. PriorLoadOdoRow below has the
    /// same shape.
    /// </summary>
    public class PriorDieselOdoRow
    {
        public string RegNo { get; set; } = string.Empty;

        public double PriorOdo { get; set; }
    }

    public class PriorLoadOdoRow
    {
        public string RegNo { get; set; } = string.Empty;

        public double KiloOffload { get; set; }
    }

    /// <summary>
    /// Carries the master fields, the start and end details behind each source's kilos, and the
    /// same comparison, flag and status fields as the group class, all stored as assigned.
    /// </summary>
    public class OwnFleetVehicleKiloComparisonDto
    {
        public string RegNo { get; set; } = string.Empty;

        public string FleetNo { get; set; } = string.Empty;

        public string Make { get; set; } = string.Empty;

        public string Model { get; set; } = string.Empty;

        public int GroupCode { get; set; }

        public string GroupName { get; set; } = string.Empty;

        public string SiteName { get; set; } = string.Empty;

        public string CategoryName { get; set; } = string.Empty;

        public double DieselStartOdo { get; set; }

        /// <summary>
        /// A string rather than DateTime, so any date formatting happens before assignment, and an
        /// unset value is an empty string rather than null.
        /// </summary>
        public string DieselStartSlipDate { get; set; } = string.Empty;

        public int DieselStartOrderNo { get; set; }

        public string DieselStartSlipSource { get; set; } = string.Empty;

        public double DieselEndOdo { get; set; }

        public string DieselEndSlipDate { get; set; } = string.Empty;

        public int DieselEndOrderNo { get; set; }

        public double DieselKilos { get; set; }

        public int DieselOrderCount { get; set; }

        public double DieselLiters { get; set; }

        public decimal DieselCost { get; set; }

        public int LoadsCount { get; set; }

        public int LoadsWithOdoCount { get; set; }

        public double LoadsStartOdo { get; set; }

        public string LoadsStartDate { get; set; } = string.Empty;

        public string LoadsStartLoadNo { get; set; } = string.Empty;

        public string LoadsStartSource { get; set; } = string.Empty;

        public double LoadsEndOdo { get; set; }

        public string LoadsEndDate { get; set; } = string.Empty;

        public string LoadsEndLoadNo { get; set; } = string.Empty;

        public double LoadsMinOdo { get; set; }

        public double LoadsMaxOdo { get; set; }

        public double LoadsSumKilos { get; set; }

        public double LoadsContinuousKilos { get; set; }

        public double LoadsKilos { get; set; }

        public double LoadsTons { get; set; }

        public decimal LoadsTurnover { get; set; }

        public double CapturedStartKilo { get; set; }

        public double CapturedEndKilo { get; set; }

        public double LatestFlashKilo { get; set; }

        public double StrictCapturedKilos { get; set; }

        public double FlashCapturedKilos { get; set; }

        public double CapturedKilos { get; set; }

        /// <summary>
        /// Defaults to false, and this type never sets it from the flash or captured values.
        /// </summary>
        public bool UsedFlashFallback { get; set; }

        public bool HasCaptureRecord { get; set; }

        public bool IsEndKiloCaptured { get; set; }

        /// <summary>
        /// Not computed here. For example, CapturedKilos 900 and DieselKilos 1000 leave this at 0
        /// until the value is assigned.
        /// </summary>
        public double DiffVsDiesel { get; set; }

        public double DiffVsDieselPct { get; set; }

        public double DiffVsLoads { get; set; }

        public double DiffVsLoadsPct { get; set; }

        public double LoadsVsDieselDiff { get; set; }

        public double LoadsVsDieselPct { get; set; }

        public bool IsLessThanDiesel { get; set; }

        public bool IsLessThanLoads { get; set; }

        public bool HasShortfall { get; set; }

        /// <summary>
        /// Defaults to "OK", the same as on the group class.
        /// </summary>
        public string ShortfallStatus { get; set; } = "OK";
    }
}
