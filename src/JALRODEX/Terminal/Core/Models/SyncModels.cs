/*
 * Data contracts for a terminal that keeps a local copy of depot data and syncs it with an apps
 * server. Settings set how often a snapshot of depot state is fetched and how often queued outbox
 * items are pushed. Each pushed item carries a TransactionGuid. The server's per-item results echo
 * that guid along with temporary and live order and invoice numbers. Washbay job, order and
 * payment models travel inside the snapshot and the requests. The debtor lookup works out credit
 * figures. Several classes expose alias properties that read and write one shared backing
 * property, so two property names carry the same value.
 */
using System;
using System.Collections.Generic;

namespace JALRODEX.Terminal.Core.Models
{
    /// <summary>
    /// Sync configuration. Both intervals are in seconds.
    /// </summary>
    public class AppsServerSyncSettings
    {
        public string DeploymentMode { get; set; } = "LocalEdge";
        public string AppsServerUrl { get; set; } = string.Empty;
        public string CompanyDatabase { get; set; } = string.Empty;
        public string SiteApiKey { get; set; } = "YOUR-SITE-API-KEY";
        public int SnapshotIntervalSeconds { get; set; } = 30;
        public int OutboxDrainIntervalSeconds { get; set; } = 10;
        public bool SimulateOfflineMode { get; set; }
        /// <summary>
        /// Alias of OutboxDrainIntervalSeconds with no storage of its own. Setting either property
        /// changes both, so when both are assigned, the last assignment wins.
        /// </summary>
        public int OutboxPushIntervalSeconds { get => OutboxDrainIntervalSeconds; set => OutboxDrainIntervalSeconds = value; }
    }

    /// <summary>
    /// Server reply to a connectivity check. The last four properties alias the first four fields,
    /// e.g. setting Success writes Online.
    /// </summary>
    public class SyncPingResponse
    {
        public bool Online { get; set; }
        public bool DatabaseConnected { get; set; }
        /// <summary>
        /// Defaults to "CloudServer", whereas the local settings and status default to "LocalEdge".
        /// </summary>
        public string DeploymentMode { get; set; } = "CloudServer";
        public string DatabaseName { get; set; } = string.Empty;
        public string ServerSastTime { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Initialised to the UTC time at construction, so a reply that never sets it still holds a
        /// current-looking time rather than an empty one.
        /// </summary>
        public DateTime ServerTimeUtc { get; set; } = DateTime.UtcNow;
        public int DepotCode { get; set; }
        public bool Success { get => Online; set => Online = value; }
        public bool DatabaseReachable { get => DatabaseConnected; set => DatabaseConnected = value; }
        public string ServerMode { get => DeploymentMode; set => DeploymentMode = value; }
        public string CompanyDatabase { get => DatabaseName; set => DatabaseName = value; }
    }

    /// <summary>
    /// One depot's full state as sent by the server: company and depot details, lookups for
    /// debtors, vehicles, drivers and attendants, wash tariffs, fuel and wash queues, completed
    /// slips, uncashed payments, shop products and yard and breakdown records. Every list starts
    /// empty rather than null.
    /// </summary>
    public class DepotSnapshotDto
    {
        public int DepotCode { get; set; }
        public DateTime SnapshotAtUtc { get; set; } = DateTime.UtcNow;
        public string ServerSastTime { get; set; } = string.Empty;
        public CompanyInfo Company { get; set; } = new CompanyInfo();
        public WashbayDepot Depot { get; set; } = new WashbayDepot();
        public List<WashbayDepot> Depots { get; set; } = new List<WashbayDepot>();
        public List<WashbayDepot> FuelDepots { get; set; } = new List<WashbayDepot>();
        public int FuelDepotCode { get; set; }
        /// <summary>
        /// Holds 22.50 unless a value is assigned.
        /// </summary>
        public decimal ActiveDepotFuelPrice { get; set; } = 22.50m;
        public List<WashbayDebtorLookup> Debtors { get; set; } = new List<WashbayDebtorLookup>();
        public List<WashbayVehicleLookup> Vehicles { get; set; } = new List<WashbayVehicleLookup>();
        public List<FuelDriverSnapshotItem> Drivers { get; set; } = new List<FuelDriverSnapshotItem>();
        public List<Attendant> Attendants { get; set; } = new List<Attendant>();
        public List<WorkEmailSnapshotItem> WorkEmailUsers { get; set; } = new List<WorkEmailSnapshotItem>();
        public List<WashTypeTariff> WashTariffs { get; set; } = new List<WashTypeTariff>();
        public List<FuelOrder> PendingFuelOrders { get; set; } = new List<FuelOrder>();
        public List<FuelOrder> ActiveFuelQueue { get; set; } = new List<FuelOrder>();
        public List<WashbayPendingOrder> PendingWashOrders { get; set; } = new List<WashbayPendingOrder>();
        public List<WashbayJob> ActiveWashQueue { get; set; } = new List<WashbayJob>();
        public List<CompletedWashSlipSummary> CompletedWashSlips { get; set; } = new List<CompletedWashSlipSummary>();
        public List<WashbayDepotPayment> UncashedPayments { get; set; } = new List<WashbayDepotPayment>();
        public List<ShopProduct> ShopProducts { get; set; } = new List<ShopProduct>();
        public List<YardVisit> YardVisits { get; set; } = new List<YardVisit>();
        public List<BreakdownLog> BreakdownLogs { get; set; } = new List<BreakdownLog>();
        /// <summary>
        /// Null here and in ShiftReconciliation means the snapshot carries no shift record.
        /// </summary>
        public ShiftRecord? CurrentShift { get; set; }
        public ShiftReconciliation? ShiftReconciliation { get; set; }
        public string? TodaySupportDate { get; set; }
        public string? TodaySupportHash { get; set; }
        public string? TodaySupportPlain { get; set; }
    }

    public class FuelDriverSnapshotItem
    {
        public string SubCode { get; set; } = string.Empty;
        public string DriverNo { get; set; } = string.Empty;
        public string FirstNames { get; set; } = string.Empty;
    }

    public class WorkEmailSnapshotItem
    {
        public string UserCode { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string LegacyPasswordHash { get; set; } = string.Empty;
        public bool AccessDashboard { get; set; } = true;
        public bool AccessMobileApp { get; set; }
    }

    /// <summary>
    /// One queued local transaction awaiting push. Status starts as "PENDING". CreatedAt and
    /// SyncedAt are strings, so their format is whatever the writer chose. The Temp* and Live*
    /// number pairs match the ones returned in SyncItemResultDto under the same TransactionGuid.
    /// </summary>
    public class SyncOutboxItemDto
    {
        public long Id { get; set; }
        public int DepotCode { get; set; }
        public string TransactionGuid { get; set; } = string.Empty;
        public string Module { get; set; } = string.Empty;
        public string OperationType { get; set; } = string.Empty;
        public string PayloadJson { get; set; } = string.Empty;
        public string Status { get; set; } = "PENDING";
        public int AttemptCount { get; set; }
        public string CreatedAt { get; set; } = string.Empty;
        public string? LastError { get; set; }
        public string? SyncedAt { get; set; }
        public int? TempOrderNo { get; set; }
        public string? TempInvoiceNo { get; set; }
        public int? LiveOrderNo { get; set; }
        public string? LiveInvoiceNo { get; set; }
    }

    /// <summary>
    /// Batch of outbox items pushed in one request, tagged with company, wash depot and fuel depot.
    /// </summary>
    public class SyncOutboxBatchRequest
    {
        public string CompanyDatabase { get; set; } = string.Empty;
        public int DepotCode { get; set; }
        public int FuelDepotCode { get; set; }
        /// <summary>
        /// Filled from Environment.MachineName when the object is constructed.
        /// </summary>
        public string TerminalId { get; set; } = Environment.MachineName;
        public List<SyncOutboxItemDto> Items { get; set; } = new List<SyncOutboxItemDto>();
    }

    /// <summary>
    /// Server verdict for one pushed item, matched to its outbox row by TransactionGuid.
    /// DuplicateIgnored and MatchedExistingCloudApproval report cases where the server already held
    /// a matching record.
    /// </summary>
    public class SyncItemResultDto
    {
        public string TransactionGuid { get; set; } = string.Empty;
        public bool Success { get; set; }
        public bool DuplicateIgnored { get; set; }
        public string Message { get; set; } = string.Empty;
        public int? TempOrderNo { get; set; }
        public int? LiveOrderNo { get; set; }
        public string? TempInvoiceNo { get; set; }
        public string? LiveInvoiceNo { get; set; }
        public string? LiveReceiptNo { get; set; }
        public bool MatchedExistingCloudApproval { get; set; }
        /// <summary>
        /// Alias of Message. Assigning null through this setter stores an empty string instead.
        /// </summary>
        public string ErrorMessage { get => Message; set => Message = value ?? string.Empty; }
    }

    public class SyncOutboxBatchResponse
    {
        public bool Success { get; set; }
        public int ProcessedCount { get; set; }
        public int SucceededCount { get; set; }
        public int FailedCount { get; set; }
        /// <summary>
        /// Get-only mirror of SucceededCount, so it can't be given a different value.
        /// </summary>
        public int SyncedCount => SucceededCount;
        public List<SyncItemResultDto> Results { get; set; } = new List<SyncItemResultDto>();
    }

    /// <summary>
    /// Status summary of local sync. Timestamps appear twice, as strings (LastSnapshotAt,
    /// LastPushAt) and as nullable DateTime values (LastSnapshotTime, LastSyncTime). CloudOnline,
    /// SimulateOfflineMode and EffectiveOnline are separate settable flags, and nothing here
    /// derives one from another.
    /// </summary>
    public class LocalSyncStatusDto
    {
        public string DeploymentMode { get; set; } = "LocalEdge";
        public string AppsServerUrl { get; set; } = string.Empty;
        public string CompanyDatabase { get; set; } = string.Empty;
        public int DepotCode { get; set; }
        public bool CloudOnline { get; set; }
        public bool SimulateOfflineMode { get; set; }
        public bool EffectiveOnline { get; set; }
        public bool IsSyncing { get; set; }
        public bool MasterFuelOnline { get; set; }
        public int PendingOutboxCount { get; set; }
        public int FailedOutboxCount { get; set; }
        public int SyncedTotalCount { get; set; }
        public string? LastSnapshotAt { get; set; }
        public string? LastPushAt { get; set; }
        public string? LastSyncMessage { get; set; }
        public DateTime? LastSyncTime { get; set; }
        public DateTime? LastSnapshotTime { get; set; }
        public string? LastSyncError { get; set; }
        public int CachedDebtorsCount { get; set; }
        public int CachedPendingFuelOrdersCount { get; set; }
        public int CachedPendingWashOrdersCount { get; set; }
        public List<SyncOutboxItemDto> PendingItems { get; set; } = new List<SyncOutboxItemDto>();
        public List<SyncOutboxItemDto> RecentSyncedItems { get; set; } = new List<SyncOutboxItemDto>();
    }

    /// <summary>
    /// Wash service definition. Price, StdPrice, DebSubPrice and CostPrice are independent fields,
    /// and none is computed from the others.
    /// </summary>
    public class WashbayServiceType
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = "Truck";
        public string? Description { get; set; } = string.Empty;
        public int EstimatedMinutes { get; set; } = 30;
        public decimal Price { get; set; }
        public decimal StdPrice { get; set; }
        public decimal DebSubPrice { get; set; }
        public decimal CostPrice { get; set; }
    }

    /// <summary>
    /// Price entry for one wash type under one price list and depot. FromDate and ToDate are
    /// optional.
    /// </summary>
    public class WashTypeTariff
    {
        public int WashTypeId { get; set; }
        public int PricelistId { get; set; }
        public int DepotCode { get; set; }
        public string WashTypeName { get; set; } = string.Empty;
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public decimal CostPrice { get; set; }
        public decimal StdPrice { get; set; }
        public decimal DebSubPrice { get; set; }
        public decimal SpecialPrice { get; set; }
        /// <summary>
        /// Returns the first positive price in the order DebSubPrice, StdPrice, then CostPrice.
        /// SpecialPrice is not considered. For example, Deb 0, Std 450 and Cost 300 gives 450. If
        /// all three are zero or less, CostPrice is returned as it stands.
        /// </summary>
        public decimal EffectivePrice => DebSubPrice > 0 ? DebSubPrice : StdPrice > 0 ? StdPrice : CostPrice;
    }

    /// <summary>
    /// Debtor account details with derived credit figures. Every derived figure rounds to 2 places
    /// with MidpointRounding.AwayFromZero, unlike the default rounding used in the shop and washbay
    /// job models.
    /// </summary>
    public class WashbayDebtorLookup
    {
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public int FuelmanProcess { get; set; } = 2;
        public string DclArrangement { get; set; } = "N";
        public decimal UpfrontCreditLimit { get; set; }
        public decimal ExtraLimit { get; set; }
        public decimal CurrentBalance { get; set; }
        public decimal LoadsInvoiced { get; set; }
        public decimal LoadsUninvoiced { get; set; }
        public decimal DclPerc { get; set; }
        public string DieselLinkAccount { get; set; } = string.Empty;
        public int DieselPriceType { get; set; } = 1;
        public string FuelmanPrintSlipPrice { get; set; } = "N";
        public decimal DieselInvoiced { get; set; }
        public decimal DieselOpenOrders { get; set; }
        public decimal WashbayOpenOrders { get; set; }
        public decimal SageOnlineBalance { get; set; }
        public decimal OfflinePendingOrders { get; set; }
        public int AccountingCode { get; set; }

        /// <summary>
        /// Trims the flag and compares it to "Y" ignoring case, so " y " is true and null is false.
        /// </summary>
        public bool PrintSlipPrice => string.Equals(FuelmanPrintSlipPrice?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Percentage of invoiced plus uninvoiced loads, plus the upfront limit. For example, loads
        /// of 100000 + 50000 at DclPerc 10 gives 15000, and adding 5000 upfront gives 20000.
        /// </summary>
        public decimal CalculatedBaseCreditLimit => Math.Round(
            ((LoadsInvoiced + LoadsUninvoiced) * (DclPerc / 100m)) + UpfrontCreditLimit,
            2,
            MidpointRounding.AwayFromZero);

        /// <summary>
        /// Chooses between two balance sources. If any of DieselInvoiced, LoadsInvoiced,
        /// LoadsUninvoiced or SageOnlineBalance is non-zero, or DclPerc is positive, it uses
        /// DieselInvoiced + SageOnlineBalance; otherwise it uses CurrentBalance. Both branches add
        /// diesel and washbay open orders and OfflinePendingOrders. The loads fields only pick the
        /// branch and are never added. Example of the second branch: balance 8000 + 1000 + 500 +
        /// 200 = 9700.
        /// </summary>
        public decimal TotalExposure => Math.Round(
            (DieselInvoiced != 0 || LoadsInvoiced != 0 || LoadsUninvoiced != 0 || DclPerc > 0 || SageOnlineBalance != 0)
                ? DieselOpenOrders + WashbayOpenOrders + DieselInvoiced + SageOnlineBalance + OfflinePendingOrders
                : CurrentBalance + DieselOpenOrders + WashbayOpenOrders + OfflinePendingOrders,
            2,
            MidpointRounding.AwayFromZero);

        /// <summary>
        /// Goes negative when exposure exceeds the limit. With the figures above, 20000 - 9700 =
        /// 10300.
        /// </summary>
        public decimal AvailableCredit => Math.Round(
            CalculatedBaseCreditLimit - TotalExposure,
            2,
            MidpointRounding.AwayFromZero);

        /// <summary>
        /// Adds ExtraLimit to AvailableCredit. For example, 10300 + 2000 = 12300.
        /// </summary>
        public decimal AvailableCreditWithSupervisor => Math.Round(
            AvailableCredit + ExtraLimit,
            2,
            MidpointRounding.AwayFromZero);
    }

    public class WashbayVehicleLookup
    {
        public string RegistrationNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string SubCode { get; set; } = string.Empty;
    }

    public class WashbayPendingOrder
    {
        public int OrderNo { get; set; }
        public int DepotCode { get; set; }
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public string HorseRegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public DateTime OrderDate { get; set; } = DateTime.Today;
        public string Docket { get; set; } = string.Empty;
        public string PastelRef { get; set; } = string.Empty;
        public string StSubOrderNo { get; set; } = string.Empty;
        public string ExternalOrderNo { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string BusyWash { get; set; } = "N";
        public List<int> WashTypeIds { get; set; } = new List<int>();
        public List<string> WashTypeNames { get; set; } = new List<string>();
        public string WashTypesSummary { get; set; } = string.Empty;
        public decimal DepotPrice { get; set; }
        public decimal Amount { get; set; }
        public List<string> TrailerRegNos { get; set; } = new List<string>();
    }

    /// <summary>
    /// A wash job in progress or finished. It starts in status "AUTHORIZED" with CreatedAt set to
    /// local time, and CompletedAt stays null until it is assigned.
    /// </summary>
    public class WashbayJob
    {
        public int JobId { get; set; }
        public int OrderNo { get; set; }
        public string DocketNumber { get; set; } = string.Empty;
        public string VehicleReg { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string? TransporterName { get; set; }
        public List<string> TrailerRegNos { get; set; } = new List<string>();
        public string SubCode { get; set; } = string.Empty;
        public bool IsNonOrder { get; set; }
        public List<int> WashTypeIds { get; set; } = new List<int>();
        public int ServiceTypeId { get; set; }
        public string ServiceTypeName { get; set; } = string.Empty;
        public int BayNumber { get; set; } = 1;
        public string Status { get; set; } = "AUTHORIZED";
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string AttendantName { get; set; } = "Washbay Bay 1";
        public string DriverName { get; set; } = string.Empty;
        public decimal Price { get; set; }
        /// <summary>
        /// VAT is a fixed 15% of Price with default banker's rounding, not taken from any rate
        /// field. For example, Price 450 gives VAT 67.50 and TotalIncl 517.50.
        /// </summary>
        public decimal VatAmount => Math.Round(Price * 0.15m, 2);
        public decimal TotalIncl => Price + VatAmount;
        public DateTime? CompletedAt { get; set; }
        public string InvoiceNo { get; set; } = string.Empty;
        public string ReceiptNo { get; set; } = string.Empty;
        public decimal AmountTendered { get; set; }
        public decimal ChangeGiven { get; set; }
        public string PaymentMethod { get; set; } = "ACCOUNT";
        public string CardLast4Digits { get; set; } = string.Empty;
        public bool InvoiceCompleted { get; set; }
    }

    public class AuthorizeWashOrderRequest
    {
        public int OrderNo { get; set; }
        public int BayNumber { get; set; } = 1;
        public string AttendantName { get; set; } = "Washbay Attendant";
        public string? DriverName { get; set; }
    }

    public class AuthorizeWashNonOrderRequest
    {
        public string SubCode { get; set; } = string.Empty;
        public string? SubName { get; set; }
        public string HorseRegNo { get; set; } = string.Empty;
        public string? FleetNo { get; set; }
        public string? DocketRef { get; set; }
        public string? DriverName { get; set; }
        public List<string> TrailerRegNos { get; set; } = new List<string>();
        public List<int> WashTypeIds { get; set; } = new List<int>();
        public int BayNumber { get; set; } = 1;
        public string AttendantName { get; set; } = "Washbay Attendant";
        public string? SupervisorPin { get; set; }
    }

    public class CompleteWashOrderRequest
    {
        public int JobId { get; set; }
        public int OrderNo { get; set; }
        /// <summary>
        /// Nullable, unlike the lists on the other requests, so leaving it out can be told apart
        /// from sending an empty list.
        /// </summary>
        public List<int>? WashTypeIds { get; set; }
        public string PaymentMethod { get; set; } = "ACCOUNT";
        public string CardLast4Digits { get; set; } = string.Empty;
        public decimal CardPaymentAmount { get; set; }
        public decimal AmountTendered { get; set; }
        public string AttendantName { get; set; } = string.Empty;
        public string? DriverName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of completing a wash, including the printable slip. SlipPrintCount defaults to 1 and
    /// SlipCopyLabels to two labels; neither value is derived from the other.
    /// </summary>
    public class CompleteWashOrderResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int OrderNo { get; set; }
        public string InvoiceNo { get; set; } = string.Empty;
        public string ReceiptNo { get; set; } = string.Empty;
        public decimal AmountExcl { get; set; }
        public decimal VatAmount { get; set; }
        public decimal AmountIncl { get; set; }
        public decimal AmountTendered { get; set; }
        public decimal ChangeGiven { get; set; }
        public string PaymentMethod { get; set; } = "ACCOUNT";
        public string CardLast4Digits { get; set; } = string.Empty;
        public int SlipPrintCount { get; set; } = 1;
        public List<string> SlipCopyLabels { get; set; } = new List<string> { "Depot Copy", "Customer Copy" };
        public bool AutoPrintedToSpooler { get; set; }
        public string CompanyLogoDataUrl { get; set; } = string.Empty;
        public string ThermalSlipText { get; set; } = string.Empty;
    }

    public class CompletedWashSlipSummary
    {
        public int OrderNo { get; set; }
        public string InvoiceNo { get; set; } = string.Empty;
        public string ReceiptNo { get; set; } = string.Empty;
        public DateTime CompletedAt { get; set; } = DateTime.Now;
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public string HorseRegNo { get; set; } = string.Empty;
        public int BayNumber { get; set; } = 1;
        public string AttendantName { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string WashTypesSummary { get; set; } = string.Empty;
        public decimal AmountExcl { get; set; }
        public decimal VatAmount { get; set; }
        public decimal AmountIncl { get; set; }
        public string PaymentMethod { get; set; } = "ACCOUNT";
        public bool IsNonOrder { get; set; }
        public string FleetNo { get; set; } = string.Empty;
    }

    public class ReprintWashSlipRequest
    {
        public int OrderNo { get; set; }
        public string? InvoiceNo { get; set; }
    }

    /// <summary>
    /// A captured payment line. SystemModule defaults to "WASHBAY", and the Liters field lets the
    /// same shape hold fuel payments. CashedUp starts as "N" with a null CashupId, and the snapshot
    /// carries such rows as UncashedPayments.
    /// </summary>
    public class WashbayDepotPayment
    {
        public int Id { get; set; }
        public int DepotCode { get; set; }
        public string InvoiceNo { get; set; } = string.Empty;
        public string ReceiptNo { get; set; } = string.Empty;
        public int OrderNo { get; set; }
        public string SystemModule { get; set; } = "WASHBAY";
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public string HorseRegNo { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public decimal Liters { get; set; }
        public decimal AmountExcl { get; set; }
        public decimal VatAmount { get; set; }
        public decimal AmountIncl { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal TenderedAmount { get; set; }
        public decimal ChangeAmount { get; set; }
        public string PaymentType { get; set; } = "ACCOUNT";
        public string CardLast4 { get; set; } = string.Empty;
        public string CapturedBy { get; set; } = string.Empty;
        public DateTime CapturedAt { get; set; } = DateTime.Now;
        public string CashedUp { get; set; } = "N";
        public int? CashupId { get; set; }
    }

    public class CancelWashAuthRequest
    {
        public int JobId { get; set; }
        public int OrderNo { get; set; }
        public string? Reason { get; set; }
        public string AttendantName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Breakdown call-out record. It starts with status "ON_SITE", an ETA of 30 minutes and
    /// ArrivalTime set to local time at construction.
    /// </summary>
    public class BreakdownLog
    {
        public int LogId { get; set; }
        public string ServiceVehicleReg { get; set; } = string.Empty;
        public string MechanicCompany { get; set; } = string.Empty;
        public string TargetTruckReg { get; set; } = string.Empty;
        public string DriverContact { get; set; } = string.Empty;
        public string NatureOfBreakdown { get; set; } = string.Empty;
        public int EtaMinutes { get; set; } = 30;
        public DateTime ArrivalTime { get; set; } = DateTime.Now;
        public string Status { get; set; } = "ON_SITE";
        public string? ResolutionNotes { get; set; }
    }

    /// <summary>
    /// Result of a vehicle and driver scan. A new instance reports DiscValid and IsPrdpValid as
    /// true and the alert as "GREEN" until a scan sets them, and the dates are kept as strings.
    /// </summary>
    public class GuardScanResult
    {
        public string RegNo { get; set; } = string.Empty;
        public string Make { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Vin { get; set; } = string.Empty;
        public string EngineNo { get; set; } = string.Empty;
        public string ExpiryDate { get; set; } = string.Empty;
        public bool DiscValid { get; set; } = true;
        public string DriverInitials { get; set; } = string.Empty;
        public string DriverSurname { get; set; } = string.Empty;
        public string MaskedIdNumber { get; set; } = string.Empty;
        public string LicenceCode { get; set; } = "EC";
        public string PrdpCategory { get; set; } = "Goods & Haz";
        public string PrdpExpiry { get; set; } = string.Empty;
        public bool IsPrdpValid { get; set; } = true;
        public string PrdpAlertStatus { get; set; } = "GREEN";
    }
}
