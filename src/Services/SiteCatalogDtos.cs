/*
 * Data shapes for stock items linked to sites: a system type row, catalogue items with a paged
 * wrapper, bulk link requests, per-item site link views and update requests, site summaries, and a
 * global availability result with a per-site breakdown. Quantities are decimals starting at 0.00
 * and Warehouse starts at 1, so an unset item reads as warehouse 1 with nothing in stock. List
 * properties start empty, and no class computes its totals or counts from its lists.
 */
namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// ProfitLoss and UseOnJobCards are string flags defaulting to N rather than booleans, so any
    /// test on them is a string comparison.
    /// </summary>
    public class SystemTypeDto
    {
        public int SystemNo { get; set; }
        public string? SystemSection { get; set; }
        public string Description { get; set; } = string.Empty;
        public string ProfitLoss { get; set; } = "N";
        public string UseOnJobCards { get; set; } = "N";
    }

    // --- LOCATION TRANSFER ASSIGNMENTS DTOS & BULK REQUESTS ---
    public class SiteCatalogItemDto
    {
        public string StockCode { get; set; } = string.Empty;
        public string StockDesc { get; set; } = string.Empty;
        public int? Category { get; set; }
        public string? GlCode { get; set; }
        /// <summary>
        /// Warehouse defaults to 1, not 0, so an item built without a warehouse carries warehouse
        /// 1.
        /// </summary>
        public int Warehouse { get; set; } = 1;
        public decimal StockQty { get; set; } = 0.00m;
        public decimal AvailableQty { get; set; } = 0.00m;
        public decimal JobCardQty { get; set; } = 0.00m;
        public decimal MinLevel { get; set; } = 0.00m;
        public decimal MaxLevel { get; set; } = 0.00m;
        public bool Serialized { get; set; }
        public bool IsLinked { get; set; } = false;
        public int? Location { get; set; }
    }

    /// <summary>
    /// The counts and paging fields are stored, not derived from Items or from each other. For
    /// example, 45 items at PageSize 20 give TotalPages 3 only if whatever fills the object rounds
    /// up.
    /// </summary>
    public class SiteCatalogLinksResult
    {
        public int SiteCode { get; set; }
        public string SiteName { get; set; } = string.Empty;
        public List<SiteCatalogItemDto> Items { get; set; } = new List<SiteCatalogItemDto>();
        public int TotalItems { get; set; }
        public int LinkedCount { get; set; }
        public int UnlinkedCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
    }

    /// <summary>
    /// Each item names a stock code and warehouse with a link flag and its levels; duplicate stock
    /// code and warehouse pairs are not rejected here.
    /// </summary>
    public class BulkSiteLinkItemDto
    {
        public string StockCode { get; set; } = string.Empty;
        public int Warehouse { get; set; } = 1;
        public bool IsLinked { get; set; }
        public decimal MinLevel { get; set; } = 0.00m;
        public decimal MaxLevel { get; set; } = 0.00m;
        public int? Location { get; set; }
    }

    /// <summary>
    /// Items starts as an empty list, so a request built without items still yields a usable
    /// zero-length list.
    /// </summary>
    public class BulkSiteLinkRequest
    {
        public List<BulkSiteLinkItemDto> Items { get; set; } = new List<BulkSiteLinkItemDto>();
    }

    // --- ITEM SITE LINKS DTOS ---

    public class StockSiteLinkDto
    {
        public int SiteCode { get; set; }
        public string SiteName { get; set; } = string.Empty;
        public int Warehouse { get; set; } = 1;
        public decimal StockQty { get; set; } = 0.00m;
        public decimal AvailableQty { get; set; } = 0.00m;
        public decimal MinLevel { get; set; } = 0.00m;
        public decimal MaxLevel { get; set; } = 0.00m;
        public int? Location { get; set; }
        /// <summary>
        /// IsLinked defaults to false, so a site row left untouched reads as unlinked.
        /// </summary>
        public bool IsLinked { get; set; } = false;
    }

    public class ItemSiteLinksResult
    {
        public string StockCode { get; set; } = string.Empty;
        public string StockDesc { get; set; } = string.Empty;
        public List<StockSiteLinkDto> Sites { get; set; } = new List<StockSiteLinkDto>();
    }

    /// <summary>
    /// SiteLinks reuses StockSiteLinkDto, so an update also carries the stock and available
    /// quantity fields alongside the link settings.
    /// </summary>
    public class UpdateItemSiteLinksRequest
    {
        public string StockCode { get; set; } = string.Empty;
        public List<StockSiteLinkDto> SiteLinks { get; set; } = new List<StockSiteLinkDto>();
    }

    public class SiteInfoDto
    {
        public int SiteCode { get; set; }
        public string SiteName { get; set; } = string.Empty;
        public int LinkedItemsCount { get; set; }
        public decimal TotalStockUnits { get; set; }
    }

    /// <summary>
    /// TotalAvailableQty is stored, not computed from TotalStockQty, TotalJobCardQty and
    /// TotalRequestQty. GlobalSerialConsistencyValid starts false, so an unfilled result reads as
    /// inconsistent.
    /// </summary>
    public class GlobalStockAvailabilityResult
    {
        public string StockCode { get; set; } = string.Empty;
        public string StockDesc { get; set; } = string.Empty;
        public int? Category { get; set; }
        public int? SystemType { get; set; }
        public string? GlCode { get; set; }
        public bool ServiceItem { get; set; }
        public bool Suspended { get; set; }
        public bool Serialized { get; set; }
        public decimal StockStdPerc { get; set; }
        public decimal StockDedPerc { get; set; }
        public decimal StockSpePerc { get; set; }
        public decimal TotalStockQty { get; set; }
        public decimal TotalJobCardQty { get; set; }
        public decimal TotalRequestQty { get; set; }
        public decimal TotalAvailableQty { get; set; }
        public int TotalActiveSerials { get; set; }
        public bool GlobalSerialConsistencyValid { get; set; }
        public List<SiteWarehouseStockBreakdown> SiteBreakdown { get; set; } = new List<SiteWarehouseStockBreakdown>();
    }
}
