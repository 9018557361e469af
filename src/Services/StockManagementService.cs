/*
 * Plain data shapes for stock handling, with no logic of their own. They cover per-site and
 * per-warehouse balance rows, cross-site summaries and serial-count checks. Transfers and
 * goods-received posts each have a request and result pair, and there are save requests for the
 * item master, balances, serials and supplier costs. Each result type repeats the key fields of
 * its request next to a Success flag and a Message. Result serial lists start empty, while the
 * matching request lists are nullable, so input with no list can be told apart from an empty one.
 */
using Dapper;
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// One row for each site and warehouse pair of a single stock item; Location is nullable, so a
    /// row can exist with no location set.
    /// </summary>
    public class SiteWarehouseStockBreakdown
    {
        public int SiteCode { get; set; }
        public string SiteName { get; set; } = string.Empty;
        public int Warehouse { get; set; }
        public string WarehouseName { get; set; } = string.Empty;
        public int? Location { get; set; }
        public decimal StockQty { get; set; }
        public decimal MinLevel { get; set; }
        public decimal MaxLevel { get; set; }
        public decimal BackOrder { get; set; }
        public decimal JobCardQty { get; set; }
        public decimal RequestQty { get; set; }
        public decimal AvailableQty { get; set; }
        /// <summary>
        /// ActiveSerialsCount and IsSerialSyncValid are plain settable values, and nothing in this
        /// class ties them to StockQty, so consumers should read the flag rather than assume the
        /// counts agree.
        /// </summary>
        public int ActiveSerialsCount { get; set; }
        public bool IsSerialSyncValid { get; set; }
        public List<string> AvailableSerialNumbers { get; set; } = new List<string>();
        /// <summary>
        /// Both supplier fields are nullable, so a row with no preferred supplier carries null
        /// rather than zero.
        /// </summary>
        public decimal? PreferredSupplierCost { get; set; }
        public int? PreferredSupplierId { get; set; }
    }

    /// <summary>
    /// Totals for one item across sites; ActiveSitesCount is set separately and is not derived from
    /// the totals here.
    /// </summary>
    public class GlobalStockSummaryItem
    {
        public string StockCode { get; set; } = string.Empty;
        public string StockDesc { get; set; } = string.Empty;
        public int? Category { get; set; }
        public bool Serialized { get; set; }
        public bool Suspended { get; set; }
        public decimal TotalStockQty { get; set; }
        public decimal TotalJobCardQty { get; set; }
        public decimal TotalRequestQty { get; set; }
        public decimal TotalAvailableQty { get; set; }
        public int ActiveSitesCount { get; set; }
    }

    /// <summary>
    /// Pairs a site's total stock quantity with its active serial count; the quantity is decimal
    /// while the count is int, so any comparison between them must allow for fractional quantities.
    /// </summary>
    public class SiteSerialValidationResult
    {
        public string StockCode { get; set; } = string.Empty;
        public int SiteCode { get; set; }
        public bool IsSerialized { get; set; }
        public decimal TotalSiteStockQty { get; set; }
        public int ActiveSerialCount { get; set; }
        public bool IsValid { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class StockTransferRequest
    {
        public string StockCode { get; set; } = string.Empty;
        public int FromSiteCode { get; set; }
        /// <summary>
        /// Defaults to warehouse 1, so a request that leaves the warehouse out means warehouse 1,
        /// not 0; ToWarehouse does the same.
        /// </summary>
        public int FromWarehouse { get; set; } = 1;
        public int ToSiteCode { get; set; }
        public int ToWarehouse { get; set; } = 1;
        public int? ToLocation { get; set; }
        public decimal TransferQty { get; set; }
        /// <summary>
        /// Null when no serials are given, whereas the result's SerialNumbersTransferred always
        /// starts as an empty list.
        /// </summary>
        public List<string>? SerialNumbers { get; set; }
    }

    public class StockTransferResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string StockCode { get; set; } = string.Empty;
        public int FromSiteCode { get; set; }
        public int FromWarehouse { get; set; }
        public int ToSiteCode { get; set; }
        public int ToWarehouse { get; set; }
        public decimal TransferQty { get; set; }
        public List<string> SerialNumbersTransferred { get; set; } = new List<string>();
    }

    public class GrnPostRequest
    {
        public string StockCode { get; set; } = string.Empty;
        public int SiteCode { get; set; }
        /// <summary>
        /// Defaults to 1, as on transfer requests, so an omitted warehouse is not 0.
        /// </summary>
        public int Warehouse { get; set; } = 1;
        public int? Location { get; set; }
        public int? SupplierId { get; set; }
        public decimal QtyReceived { get; set; }
        public decimal UnitCost { get; set; }
        /// <summary>
        /// Nullable, so a post without a date carries null and any default date has to be chosen by
        /// the code that reads it.
        /// </summary>
        public DateTime? DateReceived { get; set; }
        public List<string>? SerialNumbers { get; set; }
    }

    public class GrnPostResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string StockCode { get; set; } = string.Empty;
        public int SiteCode { get; set; }
        public int Warehouse { get; set; }
        public decimal QtyReceived { get; set; }
        public decimal UnitCost { get; set; }
        public decimal NewStockQty { get; set; }
        public List<string> SerialNumbersAdded { get; set; } = new List<string>();
    }

    public class SaveStockMainRequest
    {
        public string StockCode { get; set; } = string.Empty;
        public string StockDesc { get; set; } = string.Empty;
        /// <summary>
        /// The three percentages default to 0.00m, so an omitted percentage is zero. The
        /// master-item fields further down are nullable instead, so a save can tell a value that
        /// was not supplied from a zero.
        /// </summary>
        public decimal StockStdPerc { get; set; } = 0.00m;
        public decimal StockDedPerc { get; set; } = 0.00m;
        public decimal StockSpePerc { get; set; } = 0.00m;
        public int? Category { get; set; }
        public int? SystemType { get; set; }
        public string? GlCode { get; set; }
        public bool ServiceItem { get; set; } = false;
        public bool Suspended { get; set; } = false;
        public bool Serialized { get; set; } = false;
        // Fields of the master item form that SaveMasterItemAsync writes.
        public string? Description { get; set; }
        public string? StockUnit { get; set; }
        public string? StockGroup { get; set; }
        public decimal? OrdQty { get; set; }
        public decimal? ReorderLevel { get; set; }
        public decimal? AverageCost { get; set; }
        public decimal? AverageSellingPrice { get; set; }
        public decimal? RetailPrice { get; set; }
        public decimal? CorpPriceA { get; set; }
        public decimal? CorpPriceB { get; set; }
        public decimal? CorpPriceC { get; set; }
        public decimal? CorpPriceD { get; set; }
        public decimal? GProfit { get; set; }
        public int? SystemNo { get; set; }
        public string? SubSystem { get; set; }
        public string? Barcode { get; set; }
        public string? SpareCode { get; set; }
        public int? SiteCode { get; set; }
        public int? Location { get; set; }
        public string? StockTaking { get; set; }
        public decimal? TaxRate { get; set; }
        public string? VAT { get; set; }
    }

    public class SaveStockBalanceRequest
    {
        public string StockCode { get; set; } = string.Empty;
        public int SiteCode { get; set; }
        /// <summary>
        /// Unlike the transfer and goods-received requests, Warehouse has no default here, so an
        /// omitted value is 0.
        /// </summary>
        public int Warehouse { get; set; }
        public int? Location { get; set; }
        public int? Warranty { get; set; }
        public decimal StockQty { get; set; } = 0.00m;
        public decimal MinLevel { get; set; } = 0.00m;
        public decimal MaxLevel { get; set; } = 0.00m;
        public decimal BackOrder { get; set; } = 0.00m;
        public decimal JobCardQty { get; set; } = 0.00m;
        public decimal RequestQty { get; set; } = 0.00m;
        public decimal StockOQty { get; set; } = 0.00m;
    }

    public class SaveStockSerialRequest
    {
        public string StockCode { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public int SiteCode { get; set; }
        /// <summary>
        /// Warehouse and Location are both nullable, so a serial can be saved with only a site.
        /// </summary>
        public int? Warehouse { get; set; }
        public int? Location { get; set; }
        public decimal? PurchaseCost { get; set; }
        public DateTime? DateReceived { get; set; }
        /// <summary>
        /// A new serial is saved with the status AVAILABLE unless the caller sets another.
        /// </summary>
        public string Status { get; set; } = "AVAILABLE";
        public string? JobCardNo { get; set; }
    }

    public class SaveSupplierCostRequest
    {
        public string StockCode { get; set; } = string.Empty;
        public int SiteCode { get; set; }
        public int SupplierId { get; set; }
        public decimal PurchaseCost { get; set; } = 0.00m;
        /// <summary>
        /// Defaults to false, so a cost row is saved as non-preferred unless the caller marks it
        /// preferred.
        /// </summary>
        public bool IsPreferred { get; set; } = false;
    }
}
