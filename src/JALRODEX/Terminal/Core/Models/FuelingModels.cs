/*
 * Defines the records and request bodies for fuel orders, pump and remote authorization state,
 * attendants and debtor accounts, shift open, close and reconciliation, and tank dip and pump
 * meter readings. Most types are plain property bags. The only logic is in read-only computed
 * properties, which rebuild credit headroom, tank and dip variances, expected drawer cash, cash
 * and card variances, turnover and the balanced flag from stored fields each time they are read.
 * ShiftReconciliation computes its cash-up figures live, whereas ClosedShiftSummary keeps the same
 * kinds of figures as plain stored values. Both carry TankDipReadingDto and PumpMeterReadingDto
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JALRODEX.Terminal.Core.Models
{
    public class CompanyInfo
    {
        public int CompanyCode { get; set; } = 1;
        public string CompanyName { get; set; } = "JALRODEX FUEL TERMINAL";
        public string TradingName { get; set; } = string.Empty;
        public string Address1 { get; set; } = string.Empty;
        public string Address2 { get; set; } = string.Empty;
        public string Address3 { get; set; } = string.Empty;
        public string Address4 { get; set; } = string.Empty;
        public string PostalCode { get; set; } = string.Empty;
        public string CompanyTel { get; set; } = string.Empty;
        public string CompanyFax { get; set; } = string.Empty;
        public string CompanyReg { get; set; } = string.Empty;
        public string CompanyVat { get; set; } = string.Empty;
        public string CompEmail { get; set; } = string.Empty;
        public string Website { get; set; } = string.Empty;
        /// <summary>
        /// ShowLogo is a text flag defaulting to "Y" rather than a bool, and the logo is held
        /// twice: as raw bytes and as a data URL string.
        /// </summary>
        public string ShowLogo { get; set; } = "Y";

        /// <summary>
        /// JsonIgnore keeps the raw bytes out of System.Text.Json serialization in both directions,
        /// so only LogoDataUrl travels. After deserializing, LogoBytes is null until something sets
        /// it.
        /// </summary>
        [JsonIgnore]
        public byte[]? LogoBytes { get; set; }
        public string LogoDataUrl { get; set; } = string.Empty; // "data:image/png;base64,..."
    }

    /// <summary>
    /// Carries three separate quantity, price and amount sets: ordered (OrderLiters, DepotPrice,
    /// OrderAmount), invoiced (InvoiceLiters, InvoicePrice, InvoiceAmount) and dispensed
    /// (CompletedLiters). Each amount is stored rather than derived, so nothing here keeps the sets
    /// consistent.
    /// </summary>
    public class FuelOrder
    {
        public int OrderNo { get; set; }
        public string HorseRegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public DateTime? OrderDate { get; set; }
        public TimeSpan? OrderTime { get; set; }
        public decimal OrderLiters { get; set; } // Requested litres
        public decimal DepotPrice { get; set; }
        public decimal OrderAmount { get; set; }
        public decimal InvoiceLiters { get; set; }
        public decimal InvoicePrice { get; set; }
        public decimal InvoiceAmount { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public int OdoReading { get; set; }
        public int DepotCode { get; set; }
        public int StSubOrderNo { get; set; }
        
        // Account / Driver Info
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public string DieselCode { get; set; } = string.Empty;
        public string DriverNumber { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        /// <summary>
        /// CancelOrder, Invoiced, BusyDispense and ManualTran are "Y"/"N" text flags starting at
        /// "N", not bools, so every reader must compare against the same spelling.
        /// </summary>
        public string CancelOrder { get; set; } = "N";
        public string Invoiced { get; set; } = "N";
        public string BusyDispense { get; set; } = "N";
        /// <summary>
        /// Starts at 0 until a pump number is stored.
        /// </summary>
        public int PreAuthPump { get; set; } = 0; // Assigned hose/pump number
        public int DieselType { get; set; } = 1;
        public string FuelTypeDescription { get; set; } = "DIESEL 50PPM";
        
        // Special Card / Cross-Reference Fields
        public string OnlineOrderNo { get; set; } = string.Empty;
        public string ExternalOrderNo { get; set; } = string.Empty;
        public string DocketRef { get; set; } = string.Empty;
        public string ManualTran { get; set; } = "N";
        public string FuelmanPrintSlipPrice { get; set; } = "N";
        /// <summary>
        /// Trims the flag and compares it case-insensitively, so " y " gives true, while null,
        /// empty or any other text gives false.
        /// </summary>
        public bool PrintSlipPrice => string.Equals(FuelmanPrintSlipPrice?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);

        // Post-delivery audit data
        public decimal CompletedLiters { get; set; }
        public DateTime? CompletedDateTime { get; set; }
        public string CompletedPump { get; set; } = string.Empty;
        public string CompletedAttendant { get; set; } = string.Empty;
        public string MFSalesKey { get; set; } = string.Empty;
        public string? SignatureBase64 { get; set; }
    }

    /// <summary>
    /// When a JSON body omits PumpNumber, the initializer value 1 stays, so authorization lands on
    /// pump 1 by default.
    /// </summary>
    public class AuthorizeFuelOrderRequest
    {
        public int OrderNo { get; set; }
        public int PumpNumber { get; set; } = 1;
        public string? DriverName { get; set; }
        public string? AttendantName { get; set; }
    }

    /// <summary>
    /// Walk-in non-order cash / ad-hoc card fuel sale.
    /// </summary>
    public class AuthorizeFuelNonOrderRequest
    {
        /// <summary>
        /// SubCode and HorseRegNo default to empty strings, while the optional fields are nullable.
        /// Litres and price come straight from the request because this sale has no order row to
        /// copy them from.
        /// </summary>
        public string SubCode { get; set; } = string.Empty;
        public string? SubName { get; set; }
        public string HorseRegNo { get; set; } = string.Empty;
        public string? FleetNo { get; set; }
        public string? DriverName { get; set; }
        public decimal OrderLiters { get; set; }
        public decimal DepotPrice { get; set; }
        public string? DocketRef { get; set; }
        public int PumpNumber { get; set; } = 1;
        public string? AttendantName { get; set; }

        /// <summary>Overdraft override PIN when account balance would be exceeded (optional).</summary>
        public string? SupervisorPin { get; set; }
    }

    /// <summary>
    /// Lightweight driver master row for truck driver dropdown filtering.
    /// </summary>
    public class FuelDriverLookup
    {
        public string DriverNo { get; set; } = string.Empty;
        public string FirstNames { get; set; } = string.Empty;
    }

    /// <summary>
    /// Carries both meter readings and a separate Liters figure, and nothing in this type ties them
    /// together. For example, readings of 1000 and 1250 with Liters set to 248 are accepted exactly
    /// as given.
    /// </summary>
    public class CompleteFuelOrderRequest
    {
        public int OrderNo { get; set; }
        public decimal OpeningReading { get; set; }
        public decimal ClosingReading { get; set; }
        public decimal Liters { get; set; }
        public int OdoReading { get; set; }
        public string? DocketNo { get; set; }
        public int PumpNumber { get; set; } = 1;
        public string? DriverNumber { get; set; }
        public string DriverName { get; set; } = string.Empty;
        public string? AttendantNo { get; set; }
        public string? AttendantName { get; set; }
        public string? AttendantPassword { get; set; }
        public string PaymentMethod { get; set; } = "ACCOUNT"; // CASH or ACCOUNT

        /// <summary>
        /// CardAmount and CardLast4Digits sit alongside PaymentMethod, and nothing here checks them
        /// against each other.
        /// </summary>
        public decimal CardAmount { get; set; }
        public string? CardLast4Digits { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public decimal PricePerLiter { get; set; }
        public string? SignatureBase64 { get; set; }
    }

    /// <summary>
    /// Combines pump telemetry with the active sale's preauthorization. The active-sale fields are
    /// nullable, so a pump with no sale can leave them empty.
    /// </summary>
    public class MasterFuelPumpState
    {
        public int PumpNumber { get; set; }
        public int HoseNumber { get; set; } = 1;
        public PumpStatus Status { get; set; }
        public string FuelType { get; set; } = "DIESEL 50PPM";
        public decimal PricePerLiter { get; set; }
        public decimal CurrentLiters { get; set; }
        public decimal CurrentAmount { get; set; }
        public decimal FlowRateLpm { get; set; }
        /// <summary>
        /// Set to local DateTime.Now at construction. A new object, or one deserialized without
        /// this field, shows its creation time rather than a real telemetry time.
        /// </summary>
        public DateTime LastTelemetryTime { get; set; } = DateTime.Now;

        // Active Sale
        public int? ActiveOrderNo { get; set; }
        public string? ActiveVehicleReg { get; set; }
        public string? ActiveDebtor { get; set; }
        public decimal PreAuthLiters { get; set; }
        public decimal PreAuthAmount { get; set; }
        public DateTime? AuthTimestamp { get; set; }
    }

    /// <summary>
    /// PumpNumber/Pump and HoseNumber/Hose are independent pairs, and nothing in this type copies
    /// one into the other. Each is a byte, so values are limited to 0–255.
    /// </summary>
    public class RemoteAuthRecord
    {
        // Primary keys / Hose tracking
        public byte PumpNumber { get; set; }
        public byte Pump { get; set; }
        public byte HoseNumber { get; set; } = 1;
        public byte Hose { get; set; } = 1;

        // Monetary and volumetric columns
        public decimal Ppl { get; set; }
        public decimal AccountPpl { get; set; }
        public decimal Quantity { get; set; }
        public decimal SaleTotal { get; set; }
        public decimal SalePreAuth { get; set; }

        // Shift / Unit / plant context
        public DateTime TransDateTime { get; set; } = DateTime.Now;
        public string UnitName { get; set; } = "TERMINAL1";
        public string ShiftNumber { get; set; } = "1";
        public string InvoiceNumber { get; set; } = "0";
        public string UniqueNumber { get; set; } = string.Empty;
        public string FuelType { get; set; } = "DSL";

        // Pre-Auth representations
        public string PreAuthLitre { get; set; } = string.Empty;
        public string PreAuthMoney { get; set; } = string.Empty;

        // Debtor / Account tracking / Transaction Flags
        public string FuelSale { get; set; } = "Y";
        public string SaleType { get; set; } = "ACCOUNT"; // CASH or ACCOUNT
        public string Debtor { get; set; } = "Y";
        public string AccNum { get; set; } = string.Empty;
        public string AccName { get; set; } = string.Empty;

        // Vehicle / Driver details
        public string VechReg { get; set; } = string.Empty;
        public string OrderNum { get; set; } = string.Empty;
        /// <summary>
        /// The odometer is text here but an int in FuelOrder.OdoReading, so moving a value between
        /// the two needs a conversion.
        /// </summary>
        public string OdoMeter { get; set; } = "0";
        public string Description { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string RequestNum { get; set; } = string.Empty;
        public string FleetNum { get; set; } = string.Empty;
        
        public string AuthType { get; set; } = "EXPREAUTH";
        public byte FollowNumber { get; set; } = 1;
    }

    public class Attendant
    {
        public string AttNo { get; set; } = string.Empty;
        public string AttName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public bool IsSupervisor { get; set; }
    }

    public class DebtorAccount
    {
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public decimal CreditLimit { get; set; }
        public decimal CurrentBalance { get; set; }
        /// <summary>
        /// Recomputed on each read and never negative. A limit of 5000 with a balance of 1200 gives
        /// 3800, while a balance of 6200 gives 0 rather than -1200.
        /// </summary>
        public decimal AvailableCredit => Math.Max(0, CreditLimit - CurrentBalance);
        public bool AllowFuel { get; set; } = true;
        /// <summary>
        /// A bool defaulting to true, unlike FuelOrder's "Y"/"N" text flag of the same purpose.
        /// </summary>
        public bool PrintSlipPrice { get; set; } = true;
    }

    // =========================================================================
    // Shift Reconciliation & Cashup Control Models
    // =========================================================================

    public class ShiftRecord
    {
        public int ShiftNumber { get; set; }
        /// <summary>
        /// A new ShiftRecord starts with DepotCode 12 and Status "CLOSED", so code that creates an
        /// open shift has to set both explicitly.
        /// </summary>
        public int DepotCode { get; set; } = 12;
        public string AttendantName { get; set; } = "Washbay Supervisor";
        /// <summary>
        /// Takes the local construction time when not set.
        /// </summary>
        public DateTime OpenDateTime { get; set; } = DateTime.Now;
        public DateTime? CloseDateTime { get; set; }
        public string Status { get; set; } = "CLOSED"; // OPEN or CLOSED
        public decimal OpeningCashFloat { get; set; } = 0.00m;
        public decimal OpeningFuelDipsLiters { get; set; }
        public decimal OpeningTotalizerMeters { get; set; }
        public List<TankDipReadingDto> TankReadings { get; set; } = new();
        public List<PumpMeterReadingDto> PumpReadings { get; set; } = new();
    }

    /// <summary>
    /// Holds totals by category and tender that the caller fills in. The expression-bodied members
    /// recompute the drawer expectation, variances, turnover and balanced flag on every read, so
    /// changing any input field changes those results immediately.
    /// </summary>
    public class ShiftReconciliation
    {
        // Operational metadata
        public bool HasOpenShift { get; set; }
        public int ShiftNumber { get; set; }
        public int DepotCode { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public string AttendantName { get; set; } = string.Empty;
        public string OpenedBy { get; set; } = string.Empty;
        public string ClosedBy { get; set; } = string.Empty;
        public DateTime? OpenDateTime { get; set; }
        public DateTime? CloseDateTime { get; set; }
        public string Status { get; set; } = "CLOSED"; // OPEN or CLOSED
        public decimal OpeningFloat { get; set; } // Cash float for drawer
        /// <summary>
        /// Takes the local construction time when not set.
        /// </summary>
        public DateTime CalculatedAt { get; set; } = DateTime.Now;
        public List<WashbayDepotPayment> Transactions { get; set; } = new();
        public List<ClosedShiftSummary> ClosedShiftsHistory { get; set; } = new();
        public List<TankDipReadingDto> TankReadings { get; set; } = new();
        public List<PumpMeterReadingDto> PumpReadings { get; set; } = new();

        // Terminal Workstation Print Spooler configurations
        public int SlipPrintCount { get; set; } = 1;
        public bool AutoPrintedToSpooler { get; set; } = false;

        // Breakdown Category 1: Washbay overnight / walk-in truck washes
        public int WashbayJobsCount { get; set; }
        /// <summary>
        /// Excl, VAT and revenue are stored separately, and nothing here checks that Excl plus VAT
        /// equals revenue.
        /// </summary>
        public decimal WashbayTotalExcl { get; set; }
        public decimal WashbayTotalVat { get; set; }
        public decimal WashbayTotalRevenue { get; set; }

        // Breakdown Category 2: Terminal fuel account withdrawals by haulage firms
        public int AccountCount { get; set; }
        public decimal AccountTotal { get; set; }

        // Breakdown Category 3: Terminal own fleet (non-card)
        public int OwnFleetCount { get; set; }
        public decimal OwnFleetTotalExcl { get; set; }
        public decimal OwnFleetTotalVat { get; set; }
        public decimal OwnFleetTotal { get; set; }

        // Breakdown Category 4: Cash fuel sales and tender evaluation
        public int CashCount { get; set; }
        public decimal CashSalesTotal { get; set; }
        public decimal CashTenderedTotal { get; set; }
        public decimal CashChangeTotal { get; set; }

        // Breakdown Category 5: Card fuel sales and tender evaluation
        public int CardCount { get; set; }
        public decimal CardSalesTotal { get; set; }

        // Universal Fuel Metrics across all tender types
        public int DieselOrdersCount { get; set; }
        /// <summary>
        /// The Diesel* figures are split by tender into cash, card, account and own-fleet pairs.
        /// Nothing here sums them back to DieselOrdersCount or DieselTotalRevenue.
        /// </summary>
        public decimal DieselLitersTotal { get; set; }
        public decimal DieselTotalRevenue { get; set; }

        // Diesel subsets by payment methodology
        public int DieselCashCount { get; set; }
        public decimal DieselCashTotal { get; set; }
        public int DieselCardCount { get; set; }
        public decimal DieselCardTotal { get; set; }
        public int DieselAccountCount { get; set; }
        public decimal DieselAccountTotal { get; set; }
        public int DieselOwnFleetCount { get; set; }
        public decimal DieselOwnFleetTotal { get; set; }
        public decimal DieselOwnFleetLiters { get; set; }

        // Wash-Only Subsets
        public int WashOnlyOrdersCount { get; set; }
        public decimal WashOnlyTotalExcl { get; set; }
        public decimal WashOnlyTotalVat { get; set; }
        public decimal WashOnlyTotalRevenue { get; set; }

        public int WashOnlyCashCount { get; set; }
        public decimal WashOnlyCashTotal { get; set; }
        public int WashOnlyCardCount { get; set; }
        public decimal WashOnlyCardTotal { get; set; }
        public int WashOnlyAccountCount { get; set; }
        public decimal WashOnlyAccountTotal { get; set; }
        public int WashOnlyOwnFleetCount { get; set; }
        public decimal WashOnlyOwnFleetTotal { get; set; }

        // Physical tank variance metrics
        public decimal FuelLitersDispensed { get; set; }
        public decimal FuelTotalAmount { get; set; }
        public decimal FuelClosingDips { get; set; }
        public decimal OpeningDips { get; set; }
        /// <summary>
        /// Positive when the tank dropped by more than was metered out. For example, opening 10000,
        /// closing 7900 and dispensed 2000 gives 100 litres unaccounted. Deliveries are not part of
        /// this formula, unlike TankDipReadingDto.VarianceLiters.
        /// </summary>
        public decimal FuelDipVariance => OpeningDips - FuelClosingDips - FuelLitersDispensed;

        // Facility & Shop metrics
        public int TotalVisitsCount { get; set; }
        public decimal FacilityFeesCollected { get; set; }
        public decimal ShowerAndWalkinVouchers { get; set; }
        public decimal ShopCashSales { get; set; }
        public decimal ShopCardSales { get; set; }
        public decimal ShopDebtorSales { get; set; }

        // Drawer Cash-up Reconciliation Inputs
        public decimal CashDropsToDropSafe { get; set; }
        /// <summary>
        /// The float plus every cash inflow (fuel cash, shop cash, facility fees, shower and
        /// walk-in vouchers) minus drops to the safe; card and debtor sales are excluded. For
        /// example, float 500, cash sales 3000, shop cash 200, fees 100, vouchers 0 and drops 2000
        /// give 1800.
        /// </summary>
        public decimal ExpectedCashInDrawer => OpeningFloat + CashSalesTotal + ShopCashSales + FacilityFeesCollected + ShowerAndWalkinVouchers - CashDropsToDropSafe;
        public decimal ActualCountedCash { get; set; }
        /// <summary>
        /// Counted minus expected, so a negative value is a shortage. Expected 1800 and counted
        /// 1750 gives -50.
        /// </summary>
        public decimal CashVariance => ActualCountedCash - ExpectedCashInDrawer;
        /// <summary>
        /// Everything counted above the float, e.g. counted 1750 with a float of 500 gives 1250.
        /// Drops to the safe are not added back.
        /// </summary>
        public decimal NetCashToBank => ActualCountedCash - OpeningFloat;

        // Card Machine Batch slips cashup
        public decimal ActualCountedCard { get; set; }
        /// <summary>
        /// Counted slips compared against fuel card sales plus shop card sales. Slips of 4000
        /// against 3900 + 150 gives -50.
        /// </summary>
        public decimal CardVariance => ActualCountedCard - (CardSalesTotal + ShopCardSales);

        public string Notes { get; set; }
        public string DenominationJson { get; set; }
        
        // Grand Gross Site Sales
        public decimal GrandTotalTurnover => FuelTotalAmount + FacilityFeesCollected + ShowerAndWalkinVouchers + WashOnlyTotalRevenue + ShopCashSales + ShopCardSales + ShopDebtorSales;
        /// <summary>
        /// Each variance must be strictly inside ±0.50 on its own. A value of -0.49 passes and 0.50
        /// fails, so a cash shortage cannot be offset by a card overage.
        /// </summary>
        public bool IsBalanced => Math.Abs(CashVariance) < 0.50m && Math.Abs(CardVariance) < 0.50m;
        public string CompanyLogoDataUrl { get; set; } = string.Empty;
        public string ThermalCashupSlipText { get; set; } = string.Empty;
    }

    /// <summary>
    /// ExpectedCashInDrawer, CashVariance and CardVariance are plain settable values here. They
    /// keep whatever was written at close and do not recompute from the other fields, unlike
    /// ShiftReconciliation's.
    /// </summary>
    public class ClosedShiftSummary
    {
        public int ShiftNumber { get; set; }
        public int DepotCode { get; set; }
        public DateTime OpenedAt { get; set; }
        public DateTime? ClosedAt { get; set; }
        public string OpenedBy { get; set; } = string.Empty;
        public string ClosedBy { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        
        // Metrics
        public decimal OpeningFloat { get; set; }
        public int TotalOrders { get; set; }
        
        // Accounts
        public int AccountCount { get; set; }
        public decimal AccountTotal { get; set; }
        
        // Own Fleet
        public int OwnFleetCount { get; set; }
        public decimal OwnFleetTotal { get; set; }
        
        // Cash
        public int CashCount { get; set; }
        public decimal CashSalesTotal { get; set; }
        
        // Card
        public int CardCount { get; set; }
        public decimal CardSalesTotal { get; set; }
        
        // Diesel
        public int DieselOrdersCount { get; set; }
        public decimal DieselLitersTotal { get; set; }
        public decimal DieselTotalRevenue { get; set; }
        public int DieselCashCount { get; set; }
        public decimal DieselCashTotal { get; set; }
        public int DieselCardCount { get; set; }
        public decimal DieselCardTotal { get; set; }
        public int DieselAccountCount { get; set; }
        public decimal DieselAccountTotal { get; set; }
        public int DieselOwnFleetCount { get; set; }
        public decimal DieselOwnFleetTotal { get; set; }
        public decimal DieselOwnFleetLiters { get; set; }

        // Wash-Only Subsets
        public int WashOnlyOrdersCount { get; set; }
        public decimal WashOnlyTotalExcl { get; set; }
        public decimal WashOnlyTotalVat { get; set; }
        public decimal WashOnlyTotalRevenue { get; set; }
        public int WashOnlyCashCount { get; set; }
        public decimal WashOnlyCashTotal { get; set; }
        public int WashOnlyCardCount { get; set; }
        public decimal WashOnlyCardTotal { get; set; }
        public int WashOnlyAccountCount { get; set; }
        public decimal WashOnlyAccountTotal { get; set; }
        public int WashOnlyOwnFleetCount { get; set; }
        public decimal WashOnlyOwnFleetTotal { get; set; }
        
        // Totals
        public decimal TotalTurnoverIncl { get; set; }
        public decimal CashDrops { get; set; }
        public decimal ExpectedCashInDrawer { get; set; }
        public decimal CountedCashInDrawer { get; set; }
        public decimal CashVariance { get; set; }
        
        public decimal CountedCardSlipsTotal { get; set; }
        public decimal CardVariance { get; set; }
        
        // Historical Snapshot
        public List<TankDipReadingDto> TankReadings { get; set; } = new();
        public List<PumpMeterReadingDto> PumpReadings { get; set; } = new();
    }

    public class OpenShiftRequest
    {
        public decimal OpeningCashFloat { get; set; }
        public string? AttendantName { get; set; }           // legacy free-text (fallback)
        public string? UserIdentifier { get; set; }            // SysUser UserCode / Email / Display label
        public string? Password { get; set; }                  // validates PL_USERS password hash
        /// <summary>
        /// Unlike ShiftRecord's lists, these have no initializer, so they are null when a request
        /// body omits them.
        /// </summary>
        public List<TankDipReadingDto> TankReadings { get; set; }
        public List<PumpMeterReadingDto> PumpReadings { get; set; }
    }

    /// <summary>
    /// Carries the closing counts (drawer cash, card slips, drops to the safe) alongside aggregate
    /// closing dip and totalizer figures and per-tank and per-pump readings. The two lists have no
    /// initializer and are null when omitted.
    /// </summary>
    public class CloseShiftRequest
    {
        public decimal CountedCashInDrawer { get; set; }
        public decimal CountedCardSlipsTotal { get; set; }
        public decimal CashDropsToSafe { get; set; }
        public string? ClosedBy { get; set; }                  // legacy free-text (fallback)
        public string? UserIdentifier { get; set; }            // SysUser UserCode / Email / Display label
        public string? Password { get; set; }                  // validates PL_USERS password hash
        public string? Notes { get; set; }
        public decimal ClosingDipsLiters { get; set; }
        public decimal ClosingTotalizerMeters { get; set; }
        public string? DenominationJson { get; set; }
        public List<TankDipReadingDto> TankReadings { get; set; }
        public List<PumpMeterReadingDto> PumpReadings { get; set; }
    }

    /// <summary>
    /// Validates Open/Close shift signatory against <c>PL_USERS</c>.
    /// </summary>
    public class ShiftUserLoginRequest
    {
        public string UserIdentifier { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }

    public class ShiftUserAuthResult
    {
        public string UserCode { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        /// <summary>Label persisted in shift rows, e.g. "Full Name (EMAIL)".</summary>
        public string DisplayLabel { get; set; } = string.Empty;
    }

    /// <summary>
    /// Work-email dropdown option for shift open/close signatory selection.
    /// Selecting a row fills <c>Email</c> in the login prompt.
    /// </summary>
    public class ShiftWorkEmailUserLookup
    {
        public string UserCode { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        /// <summary>Persisted on shift rows: "Name (email@domain)".</summary>
        public string DisplayLabel { get; set; } = string.Empty;
    }

    public class ReprintCashupRequest
    {
        public int ShiftNumber { get; set; }
    }

    // =========================================================================
    // Tank & Pump Master Register Models
    // =========================================================================

    public class TankDipReadingDto
    {
        public int TankNo { get; set; }
        public string TankName { get; set; } = string.Empty;
        public string FuelType { get; set; } = "DIESEL 50PPM";
        public decimal TankSize { get; set; }
        public decimal OpeningDip { get; set; }
        public decimal Purchases { get; set; }
        public decimal ClosingDip { get; set; }
        public decimal TotalDispensed { get; set; }

        /// <summary>
        /// The dip expected if every litre is accounted for: opening 8000 + purchases 5000 -
        /// dispensed 3000 = 10000. TotalDispensed here is a stored value, not taken from the pump
        /// meters.
        /// </summary>
        public decimal ExpectedClosingDip => OpeningDip + Purchases - TotalDispensed;
        /// <summary>
        /// Expected minus the actual closing dip. An expected 10000 with a closing 9950 gives 50
        /// litres missing, and a negative value means the tank holds more than expected.
        /// </summary>
        public decimal VarianceLiters => OpeningDip + Purchases - TotalDispensed - ClosingDip;
    }

    public class PumpMeterReadingDto
    {
        public int TankNo { get; set; }
        public int PumpNo { get; set; }
        public string PumpName { get; set; } = string.Empty;
        public string FuelType { get; set; } = "DIESEL 50PPM";
        public decimal OpeningMeter { get; set; }
        public decimal ClosingMeter { get; set; }
        /// <summary>
        /// Clamped at zero, so a closing meter below the opening (120500 → 120400) yields 0 rather
        /// than -100. A reading of 120400 → 121000 gives 600.
        /// </summary>
        public decimal TotalDispensed => Math.Max(0, ClosingMeter - OpeningMeter);
    }

    public class DepotTanksAndPumpsResponse
    {
        public int DepotCode { get; set; }
        public List<TankDipReadingDto> Tanks { get; set; } = new();
        public List<PumpMeterReadingDto> Pumps { get; set; } = new();
    }

    /// <summary>
    /// Records the stated litres received and the dips before and after the delivery. Nothing here
    /// checks LitersReceived against PostDeliveryDip minus PreDeliveryDip.
    /// </summary>
    public class FuelIntakeRequest
    {
        public int TankNumber { get; set; } = 1;
        public string FuelType { get; set; } = "DIESEL 50PPM";
        public decimal LitersReceived { get; set; }
        public decimal PreDeliveryDip { get; set; }
        public decimal PostDeliveryDip { get; set; }
        public string SupplierRef { get; set; } = string.Empty;
    }
}
