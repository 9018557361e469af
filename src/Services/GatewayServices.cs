/*
 * Plain data types shared by the gateway services: ban tracking and anti-brute-force statistics,
 * order and depot results, supplier and subcontractor invoicing requests and results, unposted and
 * uninvoiced order rows, statements, export batches, draft invoices and full fuel invoice order
 * details. Almost all members are auto-properties with defaults. The only behaviour is a few
 * derived members: an atomic blocked-request counter, remaining ban time, cost per liter,
 * available balance, price difference, and the order-source flags that `UnpostedSupplierOrderDto`
 * computes from its string link fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Controllers;
using Microsoft.AspNetCore.Mvc;
using FluentFTP;
using SystemTask = System.Threading.Tasks.Task;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// One banned IP address: the ban window, the reason, how many violations led to the ban, and
    /// the last endpoint and key seen from that address.
    /// </summary>
    public class BannedIpInfo
    {
        public string IpAddress        { get; set; } = string.Empty;
        public DateTimeOffset BannedAt { get; set; }
        public DateTimeOffset BannedUntil { get; set; }
        public string Reason               { get; set; } = string.Empty;
        public int ViolationCount          { get; set; }
        /// <summary>
        /// A backing field rather than an auto-property so that `IncrementBlockedRequests` can pass
        /// it by reference to `Interlocked`. The setter writes it without synchronisation.
        /// </summary>
        private int _blockedRequestCount;
        public int BlockedRequestCount
        {
            get => _blockedRequestCount;
            set => _blockedRequestCount = value;
        }
        /// <summary>
        /// Atomically adds one and returns the new count, so each of several concurrent callers
        /// gets a distinct value and no increment is lost.
        /// </summary>
        public int IncrementBlockedRequests() => Interlocked.Increment(ref _blockedRequestCount);
        public string? LastEndpoint        { get; set; }
        public string? LastAttemptedKey    { get; set; }

        /// <summary>
        /// Whole seconds left on the ban: the cast truncates, and the result is clamped at zero
        /// once the ban has passed. Example: `BannedUntil` 90.7 s ahead gives 90, and 5 s in the
        /// past gives 0.
        /// </summary>
        public int RemainingSeconds =>
            Math.Max(0, (int)(BannedUntil - DateTimeOffset.UtcNow).TotalSeconds);
    }

    /// <summary>
    /// A snapshot of the anti-brute-force settings (attempt limit, window, ban length) and its
    /// counters. `TotalBlockedRequests` is a `long` while the other counts are `int`.
    /// </summary>
    public class AntiBruteForceStats
    {
        public bool IsEnabled                { get; set; } = true;
        public int MaxFailedAttempts         { get; set; }
        public int SlidingWindowSeconds      { get; set; }
        public int BanDurationSeconds        { get; set; }
        public int ActiveBansCount           { get; set; }
        public int TotalBansEnacted          { get; set; }
        public long TotalBlockedRequests     { get; set; }
        public int TrackedIpsCount           { get; set; }
        public DateTimeOffset ServerStartedAt { get; set; }
    }

    /// <summary>
    /// Outcome of placing an order, with the returned order id and the `PastelRef`, plus a message
    /// for the caller.
    /// </summary>
    public class BbsoftOrderResult
    {
        public bool Success            { get; set; }
        public string Message          { get; set; } = string.Empty;
        public string BbsoftOrderId    { get; set; } = string.Empty;
        public string PastelRef        { get; set; } = string.Empty;
    }

    public class DepotFlowResponse
    {
        public int StatusCode { get; set; }
        public string Msg { get; set; } = string.Empty;
        public string? Otp { get; set; }
        public string? OrderNumber { get; set; }
    }

    public class DepotFlowDepotDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Fields of an order placed at a depot. `Litres_Requested` is a `double`, whereas the
    /// invoicing types use `decimal` for liters.
    /// </summary>
    public class DepotFlowOrderRequest
    {
        public int Depot_Id { get; set; }
        public double Litres_Requested { get; set; }
        public string Driver_Name { get; set; } = string.Empty;
        public string Truck_Registration { get; set; } = string.Empty;
        public string Customer_Reference { get; set; } = string.Empty;
    }

    public class DepotFlowOrderResponse
    {
        public string Otp { get; set; } = string.Empty;
        public string Order_Number { get; set; } = string.Empty;
    }

    /// <summary>
    /// Request to post one supplier invoice over a set of order numbers. `InvoiceDate` defaults to
    /// the local date when the object is created, and `ApiPricePerLiter` stays null when no price
    /// is supplied.
    /// </summary>
    public class SupplierInvoicePostRequestDto
    {
        public string SupplierCode { get; set; } = string.Empty;
        public string SupplierInvoiceNo { get; set; } = string.Empty;
        public DateTime InvoiceDate { get; set; } = DateTime.Today;
        public List<int> OrderNumbers { get; set; } = new List<int>();
        public string PostUser { get; set; } = string.Empty;
        public decimal TotalLiters { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal? ApiPricePerLiter { get; set; }
    }

    public class SubcontractorBatchInvoiceRequestDto
    {
        public List<int> OrderNumbers { get; set; } = new List<int>();
        public string InvoicedByUser { get; set; } = string.Empty;
    }

    /// <summary>
    /// Result of an invoicing run. `IsDraft` and `DraftCount` report orders held back as drafts
    /// rather than posted.
    /// </summary>
    public class InvoicingOperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int ProcessedCount { get; set; }
        public int GeneratedBatchNumber { get; set; }
        public List<string> GeneratedInvoiceNumbers { get; set; } = new List<string>();
        public bool IsDraft { get; set; }
        public int DraftCount { get; set; }
    }

    /// <summary>
    /// One supplier order not yet posted. Status flags are strings that default to "N", and several
    /// are read by the derived flags below.
    /// </summary>
    public class UnpostedSupplierOrderDto
    {
        public int OrderNo { get; set; }
        public string SupplierCode { get; set; } = string.Empty;
        public int DepotCode { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string DriverNumber { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string KwsOrder { get; set; } = string.Empty;
        public string TfnOrderNo { get; set; } = string.Empty;
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public DateTime OrderDate { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? SupplierInvoiceDate { get; set; }
        public decimal Liters { get; set; }
        public decimal Amount { get; set; }
        public decimal DepotPrice { get; set; }
        /// <summary>
        /// Uses the actual price when liters are positive, otherwise falls back to the depot price,
        /// otherwise 0; the `Liters &gt; 0` test also avoids dividing by zero. Example: 200 L for
        /// 4000 gives 20; 0 L with `DepotPrice` 21.5 gives 21.5; zero or negative liters with no
        /// depot price gives 0.
        /// </summary>
        public decimal CostPerLiter => Liters > 0 ? Amount / Liters : (DepotPrice > 0 ? DepotPrice : 0);
        public int FuelType { get; set; }
        public int FuelFullType { get; set; }
        public string Invoiced { get; set; } = "N";
        public string SInvoiced { get; set; } = "N";
        public string CreInvNo { get; set; } = string.Empty;
        public string SubInvNo { get; set; } = string.Empty;
        public string PastelRef { get; set; } = string.Empty;
        public decimal OdoReading { get; set; }
        public string ExternalOrderNo { get; set; } = string.Empty;
        public string StOnlineLink { get; set; } = "N";
        public int StSubOrderNo { get; set; }
        public bool StockControl { get; set; }
        public string TfnVirtualCardNumber { get; set; } = string.Empty;
        public string TfnPushed { get; set; } = "N";
        public string TfnErrorMsg { get; set; } = string.Empty;
        public string FuelU2Pushed { get; set; } = "N";
        public string FuelU2ErrorMsg { get; set; } = string.Empty;
        public string TfnOnlineLink { get; set; } = "N";
        public string TfnSupplierCode { get; set; } = string.Empty;
        public int TfnDepotCode { get; set; }
        public string FuelU2Link { get; set; } = "N";
        public string TfflOnlineLink { get; set; } = "N";
        /// <summary>
        /// True when `TfflOnlineLink` is "Y", "1" or "true" in any case. The empty setter discards
        /// any assigned value, so the flag always comes from the link field.
        /// </summary>
        public bool IsTfflOrder
        {
            get => string.Equals(TfflOnlineLink, "Y", StringComparison.OrdinalIgnoreCase)
                || string.Equals(TfflOnlineLink, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(TfflOnlineLink, "true", StringComparison.OrdinalIgnoreCase);
            set { }
        }
        /// <summary>
        /// Same rule as `IsTfflOrder`, applied to `FuelU2Link`; assigned values are likewise
        /// discarded.
        /// </summary>
        public bool IsFuelU2Order
        {
            get => string.Equals(FuelU2Link, "Y", StringComparison.OrdinalIgnoreCase)
                || string.Equals(FuelU2Link, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(FuelU2Link, "true", StringComparison.OrdinalIgnoreCase);
            set { }
        }
        /// <summary>
        /// Checks are ordered by priority. A FuelU2 or TFFL order is never a TFN order, even if TFN
        /// fields are filled. After that, any TFN order number or virtual card, a truthy
        /// `TfnOnlineLink`, or `TfnPushed` equal to "Y" makes it one. `TfnPushed` only accepts "Y",
        /// not "1" or "true". Example: `FuelU2Link` "Y" with `TfnOrderNo` "123" gives false.
        /// </summary>
        public bool IsTfnOrder
        {
            get
            {
                if (IsFuelU2Order || IsTfflOrder) return false;
                if (!string.IsNullOrWhiteSpace(TfnOrderNo) || !string.IsNullOrWhiteSpace(TfnVirtualCardNumber)) return true;
                if (string.Equals(TfnOnlineLink, "Y", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(TfnOnlineLink, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(TfnOnlineLink, "true", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(TfnPushed, "Y", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            set { }
        }
    }

    /// <summary>
    /// The subcontractor's view of an order that has not yet been invoiced. `CostPerLiter` follows
    /// the same fallback rule as `UnpostedSupplierOrderDto`.
    /// </summary>
    public class SubcontractorUninvoicedOrderDto
    {
        public int OrderNo { get; set; }
        public int DepotCode { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? SupplierInvoiceDate { get; set; }
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public string DriverNumber { get; set; } = string.Empty;
        public string TfnOrderNo { get; set; } = string.Empty;
        public string TfnVirtualCardNumber { get; set; } = string.Empty;
        public decimal Liters { get; set; }
        public decimal Amount { get; set; }
        public decimal DepotPrice { get; set; }
        public decimal CostPerLiter => Liters > 0 ? Amount / Liters : (DepotPrice > 0 ? DepotPrice : 0);
        public int FuelType { get; set; }
        public int FuelFullType { get; set; }
    }

    public class SubcontractorStatementDto
    {
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public decimal CreditLimit { get; set; }
        public decimal CurrentBalance { get; set; }
        public decimal OrderBalance { get; set; }
        /// <summary>
        /// Not clamped, so it goes negative when the account is over its limit. Example: limit
        /// 50000, balance 30000 and open orders 5000 give 15000; open orders of 25000 give -5000.
        /// </summary>
        public decimal AvailableBalance => CreditLimit - CurrentBalance - OrderBalance;
        public IEnumerable<SubcontractorUninvoicedOrderDto> UninvoicedOrders { get; set; } = new List<SubcontractorUninvoicedOrderDto>();
        /// <summary>
        /// Dynamic rows, so their shape is whatever the code filling this list supplies.
        /// </summary>
        public IEnumerable<dynamic> PostedInvoices { get; set; } = new List<dynamic>();
    }

    public class PastelExportBatchDto
    {
        public string BatchNumber { get; set; } = string.Empty;
        public string ExportByCode { get; set; } = string.Empty;
        public DateTime? BatchDate { get; set; }
        public int AutoNo { get; set; }
        public int OrderCount { get; set; }
        public string TranType { get; set; } = string.Empty;
    }

    /// <summary>
    /// A supplier invoice line held as a draft instead of being posted. `Status` starts as "DRAFT",
    /// and `DraftReason` records why.
    /// </summary>
    public class DraftInvoiceDto
    {
        public int Id { get; set; }
        public int OrderNo { get; set; }
        public string SupplierCode { get; set; } = string.Empty;
        public DateTime? InvoiceDate { get; set; }
        public string InvoiceNo { get; set; } = string.Empty;
        public decimal OrderLiters { get; set; }
        public decimal OrderAmount { get; set; }
        public decimal CostPerLiter { get; set; }
        public string Status { get; set; } = "DRAFT";
        public string DraftReason { get; set; } = string.Empty;
        public decimal ApiPricePerLiter { get; set; }
        /// <summary>
        /// Positive when the invoiced cost per liter is above the API price. Example: 21.40 - 21.10
        /// = 0.30.
        /// </summary>
        public decimal PriceDifference => CostPerLiter - ApiPricePerLiter;
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Every field of one fuel order: the order itself, the sales-side invoice (`Invoice*`, oil and
    /// handling fees), and the supplier side (`SInvoiced`, `Cre*`, `Coil*`). It also carries lookup
    /// lists and the periods that can be chosen, with `DefaultPeriod`.
    /// </summary>
    public class FuelInvoiceOrderDetailsDto
    {
        public int OrderNo { get; set; }
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public int DepotCode { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public string SubCode { get; set; } = string.Empty;
        public string SubName { get; set; } = string.Empty;
        public bool StockControl { get; set; }
        public int FuelType { get; set; }
        public int FuelFullType { get; set; }
        public string FuelTypeName { get; set; } = string.Empty;
        public decimal DepotPrice { get; set; }
        public decimal OrderLiters { get; set; }
        public decimal OrderAmount { get; set; }
        public DateTime? OrderDate { get; set; }
        public string OrderByCode { get; set; } = string.Empty;
        public string OrderByName { get; set; } = string.Empty;
        public int OdoReading { get; set; }
        public string OilOrder { get; set; } = "N";
        public int CostGroup { get; set; }
        public int VehGroup { get; set; }
        public string TankNo { get; set; } = string.Empty;
        public decimal PumpOpening { get; set; }
        public decimal PumpClosing { get; set; }
        public string DriverNumber { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string DocketNo { get; set; } = string.Empty;
        public string AdditionalRef { get; set; } = string.Empty;
        public string SiteCode { get; set; } = string.Empty;
        public string VehTypes { get; set; } = string.Empty;
        public string TfnOrderNo { get; set; } = string.Empty;
        public string TfnVirtualCardNumber { get; set; } = string.Empty;
        public string TfnPushed { get; set; } = "N";
        public string TfnErrorMsg { get; set; } = string.Empty;
        public string FuelU2Pushed { get; set; } = "N";
        public string FuelU2ErrorMsg { get; set; } = string.Empty;
        public string Invoiced { get; set; } = "N";
        public DateTime? InvoiceDate { get; set; }
        public decimal InvoicePrice { get; set; }
        public decimal InvoiceLiters { get; set; }
        public decimal InvoiceAmount { get; set; }
        public int InvoicePeriod { get; set; }
        public string SubInvNo { get; set; } = string.Empty;
        public string InvoiceByCode { get; set; } = string.Empty;
        public string InvoiceByName { get; set; } = string.Empty;
        public decimal OilPrice { get; set; }
        public decimal OilQty { get; set; }
        public decimal OilExcl { get; set; }
        public decimal OilVat { get; set; }
        public decimal OilAmount { get; set; }
        public decimal HandlingFeeSub { get; set; }
        public decimal HandlingFeeVat { get; set; }
        public decimal HandlingFeeTotal { get; set; }
        public string SInvoiced { get; set; } = "N";
        public DateTime? CreDate { get; set; }
        public int CrePeriod { get; set; }
        public string CreCode { get; set; } = string.Empty;
        public string CreName { get; set; } = string.Empty;
        public string CreInvNo { get; set; } = string.Empty;
        public decimal InvoiceCostPrice { get; set; }
        public decimal SInvoiceAmount { get; set; }
        public decimal CoilQty { get; set; }
        public decimal CoilCost { get; set; }
        public decimal CoilExcl { get; set; }
        public decimal CoilVat { get; set; }
        public decimal CoilIncl { get; set; }
        /// <summary>
        /// Lists start empty, so they are non-null unless a caller assigns null.
        /// </summary>
        public List<LookupItemDto> Sites { get; set; } = new();
        public List<LookupItemDto> CostGroups { get; set; } = new();
        public List<LookupItemDto> VehTypesList { get; set; } = new();
        public List<LookupItemDto> VehGroups { get; set; } = new();
        public List<LookupItemDto> Suppliers { get; set; } = new();
        public List<LookupItemDto> Drivers { get; set; } = new();
        public List<LookupItemDto> Tanks { get; set; } = new();
        public List<int> Periods { get; set; } = new();
        public int DefaultPeriod { get; set; }
    }
}
