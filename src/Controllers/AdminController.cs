/*
 * Declares data-only classes with auto-properties and no methods, split into read shapes for
 * depots and their prices and request shapes for saving or changing them. DepotDetailDto extends
 * DepotListDto, so the two share every depot field and the detail shape only adds a price list.
 * Property initialisers set what an unassigned value holds: read shapes start most strings as
 * empty, while SaveDepotRequest leaves most strings null. No state is shared between classes and
 * no call order applies, since each instance only carries values.
 */
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Carries a single free-text Notes value with no initialiser, so it stays null unless set,
    /// unlike most strings in this file, which start empty.
    /// </summary>
    public class ConfirmPriceUpdateRequest
    {
        public string Notes { get; set; }
    }

    /// <summary>
    /// Flat read shape for one depot. Every string here starts as string.Empty, except
    /// CustomMsgTemplate and the two set to "LIVE" or "STANDARD", so a new instance holds no other
    /// null string. Booleans start false and ints start at 0, apart from the two depot codes set to
    /// -1 below.
    /// </summary>
    public class DepotListDto
    {
        public int DepotCode { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public string DepotAddress { get; set; } = string.Empty;
        public string DelvAddress1 { get; set; } = string.Empty;
        public string DelvAddress2 { get; set; } = string.Empty;
        public string DelvAddress3 { get; set; } = string.Empty;
        public string DelvAddress4 { get; set; } = string.Empty;
        public string DelvAddressCode { get; set; } = string.Empty;
        public string GoogleMapsLink { get; set; } = string.Empty;
        public string ContactPerson { get; set; } = string.Empty;
        public string ContactNo { get; set; } = string.Empty;
        /// <summary>
        /// SaveDepotRequest has MasterAccountCode but no MasterAccountName, and FuelZoneId but no
        /// FuelZoneName, so only the code and the id exist on the write side.
        /// </summary>
        public string MasterAccountCode { get; set; } = string.Empty;
        public string MasterAccountName { get; set; } = string.Empty;
        public string WholesaleLicense { get; set; } = string.Empty;
        public int FuelZoneId { get; set; }
        public string FuelZoneName { get; set; } = string.Empty;
        public int AutoCancelTimeout { get; set; }
        public bool AutoCancelOrders { get; set; }
        public bool CardSystem { get; set; }
        public bool StockControl { get; set; }
        public bool OnlineSystem { get; set; }
        public bool AllowManualOrders { get; set; }
        public bool AllowCardPayments { get; set; }
        public bool AllowCashPayments { get; set; }
        public string MelnezoToken { get; set; } = string.Empty;
        public string MelnezoDepotCode { get; set; } = string.Empty;
        /// <summary>
        /// This defaults to "LIVE" when nothing assigns it. SaveDepotRequest.MelnezoEnvironment
        /// has no default, so an omitted value arrives there as null.
        /// </summary>
        public string MelnezoEnvironment { get; set; } = "LIVE";
        /// <summary>
        /// Each link flag is a separate property from the group of settings for the same link
        /// further down, so nothing in this class clears or checks those settings when a flag is
        /// false.
        /// </summary>
        public bool StOnlineLink { get; set; }
        public bool TfnOnlineLink { get; set; }
        public bool FmsOnlineLink { get; set; }
        public bool XFuelOnlineLink { get; set; }
        public bool BbSoftLink { get; set; }
        public bool TfflSoftLink { get; set; }
        public bool RpsLink { get; set; }
        public bool Fuelu2Link { get; set; }
        public bool DepotFlowLink { get; set; }
        public bool TungstenLink { get; set; }
        public bool MelnezoOnlineLink { get; set; }
        public bool StAutoCreateOrder { get; set; }
        public bool SplitOwnFleet { get; set; }
        public string StSplitSupplier { get; set; } = string.Empty;
        public int StFuelType { get; set; }
        public string StSupplier { get; set; } = string.Empty;
        public string StDepoCode { get; set; } = string.Empty;
        public string StRemoteUrl { get; set; } = string.Empty;
        public string StApiKey { get; set; } = string.Empty;
        public string StApiSecret { get; set; } = string.Empty;
        public string StSubCode { get; set; } = string.Empty;
        public string TfnSupplierCode { get; set; } = string.Empty;
        /// <summary>
        /// Starts at -1 rather than 0, here and in SaveDepotRequest, and FmsDepotCode does the
        /// same, so an unassigned code reads -1 and a test for 0 would not catch it.
        /// </summary>
        public int TfnDepotCode { get; set; } = -1;
        public string TfnProduct { get; set; } = string.Empty;
        public int TfnInternalProduct { get; set; }
        /// <summary>
        /// The only boolean in this class, or in SaveDepotRequest, that starts true; any other flag
        /// left unassigned is false.
        /// </summary>
        public bool TfnUseInvoice { get; set; } = true;
        public string TfnUsername { get; set; } = string.Empty;
        public string TfnPassword { get; set; } = string.Empty;
        public string TfnCustomerNumber { get; set; } = string.Empty;
        /// <summary>
        /// Starts as "LIVE" here, but SaveDepotRequest.TfnEnvironment has no initialiser and is
        /// null until assigned.
        /// </summary>
        public string TfnEnvironment { get; set; } = "LIVE";
        public string FmsSupplier { get; set; } = string.Empty;
        public int FmsDepotCode { get; set; } = -1;
        public int FmsFuelType { get; set; }
        public string XFuelsSupplier { get; set; } = string.Empty;
        public string XFuelsDepotCode { get; set; } = string.Empty;
        public int XFuelsFuelType { get; set; }
        public string BbSoftSupplier { get; set; } = string.Empty;
        public int BbSoftFuelType { get; set; }
        public string BbSoftApiKey { get; set; } = string.Empty;
        public string BbSoftAccountNo { get; set; } = string.Empty;
        public string TfflSupplier { get; set; } = string.Empty;
        public string TfflDepotCode { get; set; } = string.Empty;
        public int TfflFuelType { get; set; }
        public string RpsSupplier { get; set; } = string.Empty;
        public string RpsDepot { get; set; } = string.Empty;
        public string Fuelu2Supplier { get; set; } = string.Empty;
        public string Fuelu2Depot { get; set; } = string.Empty;
        public string Fuelu2Product { get; set; } = string.Empty;
        public string DepotFlowSupplier { get; set; } = string.Empty;
        public string DepotFlowDepot { get; set; } = string.Empty;
        public string TungstenSupplier { get; set; } = string.Empty;
        public string TungstenDepot { get; set; } = string.Empty;
        public bool SendExternalSms { get; set; }
        public bool IncludeQrCode { get; set; }
        /// <summary>
        /// Has no initialiser, so unlike its string neighbours it is null until assigned.
        /// </summary>
        public string CustomMsgTemplate { get; set; }
        public bool NoSendMessage { get; set; }
        /// <summary>
        /// SaveDepotRequest has no Suspended property; in this file the only other suspension flag
        /// is SuspendDepotRequest.Suspend.
        /// </summary>
        public bool Suspended { get; set; }
        /// <summary>
        /// Starts as "STANDARD", the same initial value SaveDepotRequest gives its
        /// DieselMsgTemplate.
        /// </summary>
        public string DieselMsgTemplate { get; set; } = "STANDARD";
        /// <summary>
        /// A plain count with no write-side counterpart; nothing in DepotDetailDto ties it to the
        /// number of entries in Prices.
        /// </summary>
        public int ActivePriceCount { get; set; }
    }

    /// <summary>
    /// Adds only the price rows, so any field added to DepotListDto appears in this shape as well.
    /// </summary>
    public class DepotDetailDto : DepotListDto
    {
        /// <summary>
        /// Starts as an empty list, so a depot with no prices gives an empty list rather than null.
        /// </summary>
        public List<DepotPriceDto> Prices { get; set; } = new();
    }

    /// <summary>
    /// Dates are strings, not DateTime, so this class neither parses nor checks them. StartDate and
    /// EndDate start empty, while ConfirmedDate and LoadDate are nullable and start null.
    /// </summary>
    public class DepotPriceDto
    {
        /// <summary>
        /// AutoNo and DepotCode have no counterpart in SaveDepotPriceRequest.
        /// </summary>
        public int AutoNo { get; set; }
        public int DepotCode { get; set; }
        public int FuelTypeId { get; set; }
        public string FuelTypeName { get; set; } = string.Empty;
        public string StartDate { get; set; } = string.Empty;
        public string EndDate { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public decimal CostPrice { get; set; }
        public decimal SpecialPrice { get; set; }
        public decimal DedSubPrice { get; set; }
        public bool Confirmed { get; set; }
        public string? ConfirmedDate { get; set; }
        public string ConfirmedBy { get; set; } = string.Empty;
        public string? LoadDate { get; set; }
        public string LoadBy { get; set; } = string.Empty;
    }

    /// <summary>
    /// Write shape for a depot. Unlike DepotListDto, nearly every string is nullable with no
    /// initialiser, so an unset value is null rather than empty; DepotName is the exception and
    /// starts empty. It has no DepotCode, MasterAccountName, FuelZoneName, Suspended or
    /// ActivePriceCount.
    /// </summary>
    public class SaveDepotRequest
    {
        public string DepotName { get; set; } = string.Empty;
        public string? DepotAddress { get; set; }
        public string? DelvAddress1 { get; set; }
        public string? DelvAddress2 { get; set; }
        public string? DelvAddress3 { get; set; }
        public string? DelvAddress4 { get; set; }
        public string? DelvAddressCode { get; set; }
        public string? GoogleMapsLink { get; set; }
        public string? ContactPerson { get; set; }
        public string? ContactNo { get; set; }
        public string? MasterAccountCode { get; set; }
        public string? WholesaleLicense { get; set; }
        public int FuelZoneId { get; set; }
        public int AutoCancelTimeout { get; set; }
        public bool AutoCancelOrders { get; set; }
        public bool CardSystem { get; set; }
        public bool StockControl { get; set; }
        public bool OnlineSystem { get; set; }
        public bool AllowManualOrders { get; set; }
        public bool AllowCardPayments { get; set; }
        public bool AllowCashPayments { get; set; }
        public bool StOnlineLink { get; set; }
        public bool TfnOnlineLink { get; set; }
        public bool FmsOnlineLink { get; set; }
        public bool XFuelOnlineLink { get; set; }
        public bool BbSoftLink { get; set; }
        public bool TfflSoftLink { get; set; }
        public bool RpsLink { get; set; }
        public bool Fuelu2Link { get; set; }
        public bool DepotFlowLink { get; set; }
        public bool TungstenLink { get; set; }
        public bool MelnezoOnlineLink { get; set; }
        public string? MelnezoToken { get; set; }
        public string? MelnezoDepotCode { get; set; }
        public string? MelnezoEnvironment { get; set; }
        public bool StAutoCreateOrder { get; set; }
        public bool SplitOwnFleet { get; set; }
        public string? StSplitSupplier { get; set; }
        public int StFuelType { get; set; }
        public string? StSupplier { get; set; }
        public string? StDepoCode { get; set; }
        public string? StRemoteUrl { get; set; }
        public string? StApiKey { get; set; }
        public string? StApiSecret { get; set; }
        public string? StSubCode { get; set; }
        public string? TfnSupplierCode { get; set; }
        public int TfnDepotCode { get; set; } = -1;
        public string? TfnProduct { get; set; }
        public int TfnInternalProduct { get; set; }
        public bool TfnUseInvoice { get; set; } = true;
        public string? TfnUsername { get; set; }
        public string? TfnPassword { get; set; }
        public string? TfnCustomerNumber { get; set; }
        /// <summary>
        /// Null until assigned, while DepotListDto.TfnEnvironment starts as "LIVE".
        /// </summary>
        public string? TfnEnvironment { get; set; }
        public string? FmsSupplier { get; set; }
        public int FmsDepotCode { get; set; } = -1;
        public int FmsFuelType { get; set; }
        public string? XFuelsSupplier { get; set; }
        public string? XFuelsDepotCode { get; set; }
        public int XFuelsFuelType { get; set; }
        public string? BbSoftSupplier { get; set; }
        public int BbSoftFuelType { get; set; }
        public string? BbSoftApiKey { get; set; }
        public string? BbSoftAccountNo { get; set; }
        public string? TfflSupplier { get; set; }
        public string? TfflDepotCode { get; set; }
        public int TfflFuelType { get; set; }
        public string? RpsSupplier { get; set; }
        public string? RpsDepot { get; set; }
        public string? Fuelu2Supplier { get; set; }
        public string? Fuelu2Depot { get; set; }
        public string? Fuelu2Product { get; set; }
        public string? DepotFlowSupplier { get; set; }
        public string? DepotFlowDepot { get; set; }
        public string? TungstenSupplier { get; set; }
        public string? TungstenDepot { get; set; }
        public bool SendExternalSms { get; set; }
        public bool IncludeQrCode { get; set; }
        public string? CustomMsgTemplate { get; set; }
        public bool NoSendMessage { get; set; }
        /// <summary>
        /// Nullable yet starts as "STANDARD", so it holds "STANDARD" unless something assigns it,
        /// and an explicit null assignment does replace it.
        /// </summary>
        public string? DieselMsgTemplate { get; set; } = "STANDARD";
    }

    /// <summary>
    /// Carries one price row without a depot code or AutoNo. StartDate starts empty, EndDate is
    /// nullable and starts null, and every decimal starts at 0.
    /// </summary>
    public class SaveDepotPriceRequest
    {
        public int FuelTypeId { get; set; }
        public string StartDate { get; set; } = string.Empty;
        public string? EndDate { get; set; }
        public decimal Price { get; set; }
        public decimal CostPrice { get; set; }
        public decimal SpecialPrice { get; set; }
        public decimal DedSubPrice { get; set; }
    }

    /// <summary>
    /// A single flag that starts false, so an instance nobody sets reads as Suspend = false.
    /// </summary>
    public class SuspendDepotRequest
    {
        public bool Suspend { get; set; }
    }


    /// <summary>
    /// Carries only the name, which starts empty rather than null.
    /// </summary>
    public class SaveFuelTypeRequest
    {
        public string FuelTypeName { get; set; } = string.Empty;
    }

    /// <summary>
    /// StartDate, IncreaseType and AdjustmentValue are single values for the whole batch, while
    /// Items holds one row per depot and fuel type. IncreaseType is a plain string that starts as
    /// "Amount", and this class defines no other value for it. Items starts empty, never null, and
    /// the class does no arithmetic of its own.
    /// </summary>
    public class GlobalPriceBatchUpdateRequest
    {
        public string StartDate { get; set; } = string.Empty;
        public string IncreaseType { get; set; } = "Amount";
        public decimal AdjustmentValue { get; set; }
        public List<GlobalPriceItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// Each row holds a current value and a new value for the same four prices, side by side,
    /// together with the depot code and name it belongs to; every decimal starts at 0.
    /// </summary>
    public class GlobalPriceItemDto
    {
        public int DepotCode { get; set; }
        public string DepotName { get; set; } = string.Empty;
        /// <summary>
        /// Starts at 1 rather than 0, so a row that never sets it carries fuel type id 1.
        /// </summary>
        public int FuelTypeId { get; set; } = 1;
        public decimal CurrentCost { get; set; }
        public decimal CurrentStd { get; set; }
        public decimal CurrentDedi { get; set; }
        public decimal CurrentSpec { get; set; }
        public decimal NewCost { get; set; }
        public decimal NewStd { get; set; }
        public decimal NewDedi { get; set; }
        public decimal NewSpec { get; set; }
    }
}
