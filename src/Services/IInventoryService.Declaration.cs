/*
 * Declares the inventory service: global stock availability and transfers, GRN posting, site
 * serial checks and paged site inventory, back-office work on stock master, balances, serials and
 * supplier costs, and links between stock items and sites. Every write takes an HttpContext that
 * defaults to null!, so callers without a request can omit it. Many reads return dynamic rows.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Middleware;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IInventoryService
    {
        // Order/Stock engine methods
        Task<GlobalStockAvailabilityResult> GetGlobalStockAvailabilityAsync(string stockCode);
        /// <summary>
        /// Search combines text, an optional category, serialized-only and available-only flags,
        /// page and page size.
        /// </summary>
        Task<PagedInventoryResult<GlobalStockSummaryItem>> SearchGlobalAvailabilityAsync(string search, int? category, bool serializedOnly, bool availableOnly, int page, int pageSize);
        /// <summary>
        /// The null! default only silences the nullable warning; the method receives a real null
        /// when the argument is omitted.
        /// </summary>
        Task<StockTransferResult> TransferStockAsync(StockTransferRequest request, HttpContext httpContext = null!);

        // GRN posting
        Task<GrnPostResult> PostGrnAsync(GrnPostRequest request, HttpContext httpContext = null!);

        // Site-level operations
        Task<SiteSerialValidationResult> ValidateSiteSerialConsistencyAsync(string stockCode, int siteCode);
        /// <summary>
        /// Filtering comes in one request object, unlike the other paged reads.
        /// </summary>
        Task<PagedInventoryResult<dynamic>> GetSiteInventoryPagedAsync(SiteInventoryFilterRequest filter);

        // Inventory Setup / Backoffice methods
        Task<IEnumerable<dynamic>> GetStockBalancesAsync(string stockCode, int? siteCode, int? warehouse);
        Task<bool> SaveStockBalanceAsync(SaveStockBalanceRequest request, HttpContext httpContext = null!);
        /// <summary>
        /// Category, system type, suspended and serialized filters are nullable.
        /// </summary>
        Task<PagedInventoryResult<dynamic>> GetStockMainPagedAsync(string search, int? category, int? systemType, bool? suspended, bool? serialized, int page, int pageSize);
        /// <summary>
        /// The result is a nullable dynamic row.
        /// </summary>
        Task<dynamic?> GetStockMainByCodeAsync(string stockCode);
        Task<bool> CreateStockMainAsync(SaveStockMainRequest request, HttpContext httpContext = null!);
        Task<bool> UpdateStockMainAsync(string stockCode, SaveStockMainRequest request, HttpContext httpContext = null!);
        Task<bool> DeleteStockMainAsync(string stockCode, HttpContext httpContext = null!);
        Task<IEnumerable<dynamic>> GetStockSerialsAsync(string stockCode, int? siteCode, int? warehouse, string? status);
        /// <summary>
        /// Returns an int rather than a bool, unlike the other saves.
        /// </summary>
        Task<int> AddStockSerialAsync(SaveStockSerialRequest request, HttpContext httpContext = null!);
        Task<IEnumerable<dynamic>> GetSupplierCostsAsync(string stockCode, int? siteCode, int? supplierId);
        Task<bool> SaveSupplierCostAsync(SaveSupplierCostRequest request, HttpContext httpContext = null!);
        
        // Site Maintenance & Catalog Linkage
        Task<ItemSiteLinksResult> GetStockSiteLinksAsync(string stockCode);
        /// <summary>
        /// Takes a list of site links for one stock code.
        /// </summary>
        Task<bool> UpdateStockSiteLinksAsync(string stockCode, List<StockSiteLinkDto> links, HttpContext httpContext = null!);
        Task<IEnumerable<SiteInfoDto>> GetAvailableSitesAsync();
        /// <summary>
        /// linkedOnly is nullable, and paging uses page and page size.
        /// </summary>
        Task<SiteCatalogLinksResult> GetSiteCatalogLinksAsync(int siteCode, string search, int? category, bool? linkedOnly, int page, int pageSize);
        /// <summary>
        /// Applies a bulk change for one site from a request object.
        /// </summary>
        Task<BulkSiteLinkResult> BulkUpdateSiteLinksAsync(int siteCode, BulkSiteLinkRequest request, HttpContext httpContext = null!);
        Task<IEnumerable<SystemTypeDto>> GetSystemTypesAsync();
    }
}
